/*
 * Runs the helpers against temporary files and a loopback HTTP server. It checks settings creation
 * and reading, the JSON sent in crash reports, and the multipart upload along with its error
 * handling.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FutureCap.Helpers;
using Xunit;
namespace FutureCap.Tests;

public class SettingsTests
{
	[Fact]
	public void MissingFileIsWrittenOnlyWhenAskedAndExistingFileIsRead()
	{
		string appData = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(appData);
		// On Unix-like systems .NET resolves ApplicationData from XDG_CONFIG_HOME, so this points
		// GetSettings at the temporary directory.
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
		string path = Path.Combine(appData, "MelleNix", "FutureCapSetts.json");

		// Without createIfMissing the defaults come back and no file appears. With it, the same
		// defaults are written to the file as JSON.
		Assert.Equal("", Settings.GetSettings("FutureCapSetts.json", false).ErrorReportUrl);
		Assert.False(File.Exists(path));
		Assert.Equal("", Settings.GetSettings("FutureCapSetts.json", true).ErrorReportUrl);
		Assert.Equal("", JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("ErrorReportUrl").GetString());

		// An existing file is read in place of defaults, even when createIfMissing is true.
		File.WriteAllText(path, "{\"ErrorReportUrl\":\"http://127.0.0.1:1/report\"}");
		Assert.Equal("http://127.0.0.1:1/report", Settings.GetSettings("FutureCapSetts.json", true).ErrorReportUrl);
		Directory.Delete(appData, true);
	}
}

public class CriticalErrorReporterTests
{
	[Fact]
	public async Task ReportsArePostedToTheConfiguredUrlOnly()
	{
		// With no URL configured the report returns at once, with no server there to receive it.
		CriticalErrorReporter.Configure(new Settings(), "FutureCap.Starter");
		CriticalErrorReporter.ReportCritical("App.OnStartup", new InvalidOperationException("сбой"), false);

		using LocalServer server = new LocalServer();
		CriticalErrorReporter.Configure(new Settings { ErrorReportUrl = server.Url }, "FutureCap.Starter");
		// Listening starts before the report because ReportCritical blocks for up to five seconds
		// while the POST finishes.
		Task<(HttpListenerRequest Request, byte[] Body)> received = server.ReceiveAsync();
		CriticalErrorReporter.ReportCritical("App.OnStartup", new InvalidOperationException("сбой"), true);
		JsonElement report = JsonDocument.Parse((await received).Body).RootElement;
		Assert.Equal("FutureCap.Starter", report.GetProperty("appName").GetString());
		Assert.Equal("App.OnStartup", report.GetProperty("source").GetString());
		Assert.True(report.GetProperty("isTerminating").GetBoolean());
		Assert.StartsWith("System.InvalidOperationException: сбой", report.GetProperty("exception").GetString());

		received = server.ReceiveAsync();
		// An object that is not an exception is reported through its ToString, which here is the
		// string itself.
		CriticalErrorReporter.ReportCriticalObject("App.OnUnhandledException", "не исключение", false);
		Assert.Equal("не исключение", JsonDocument.Parse((await received).Body).RootElement.GetProperty("exception").GetString());
	}
}

public class ScreenshotUploaderTests
{
	[Fact]
	public async Task UploadPostsTheTokenCardAndPictureAndFailsOnAnErrorStatus()
	{
		using LocalServer server = new LocalServer();
		// Arbitrary bytes, including 0 and 255. Latin-1 maps each byte to one character, so the
		// raw bytes can be found in the decoded body.
		byte[] png = { 137, 80, 78, 71, 0, 1, 255 };
		ScreenshotRequest request = new ScreenshotRequest { Auth_token = "token", Api_base_url = server.Url, Card_id = 42 };

		Task<(HttpListenerRequest Request, byte[] Body)> received = server.ReceiveAsync();
		await ScreenshotUploader.UploadAsync(request, png);
		(HttpListenerRequest Request, byte[] Body) upload = await received;
		string body = Encoding.Latin1.GetString(upload.Body);
		Assert.Equal("/screenshots", upload.Request.Url.AbsolutePath);
		Assert.Equal("Bearer token", upload.Request.Headers["Authorization"]);
		Assert.Contains("name=card_id\r\n\r\n42\r\n", body);
		// The file part carries image/png, the file name and the unchanged bytes, followed by the
		// next boundary.
		Assert.Contains("Content-Type: image/png\r\nContent-Disposition: form-data; name=file; filename=screenshot.png; filename*=utf-8''screenshot.png\r\n\r\n" + Encoding.Latin1.GetString(png) + "\r\n--", body);

		// This time the server answers 401, which EnsureSuccessStatusCode surfaces as an
		// HttpRequestException with that status.
		received = server.ReceiveAsync(401);
		HttpRequestException error = await Assert.ThrowsAsync<HttpRequestException>(() => ScreenshotUploader.UploadAsync(request, png));
		Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
	}
}
