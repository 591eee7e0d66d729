/*
 * Builds one multipart POST per screenshot and sends it through a shared HttpClient, throwing on
 * any non-success status.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
namespace FutureCap.Helpers;

public static class ScreenshotUploader
{
	private static readonly HttpClient client = new HttpClient();

	public static async Task UploadAsync(ScreenshotRequest request, byte[] png)
	{
		using HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, request.Api_base_url?.TrimEnd('/') + "/screenshots");
		if (!string.IsNullOrEmpty(request.Auth_token))
		{
			message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.Auth_token);
		}
		MultipartFormDataContent content = new MultipartFormDataContent();
		if (request.Card_id.HasValue)
		{
			content.Add(new StringContent(request.Card_id.Value.ToString()), "card_id");
		}
		ByteArrayContent file = new ByteArrayContent(png);
		file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
		content.Add(file, "file", "screenshot.png");
		message.Content = content;
		using HttpResponseMessage response = await client.SendAsync(message);
		// An error status such as 401 becomes an HttpRequestException that carries that status
		// code.
		response.EnsureSuccessStatusCode();
	}
}
