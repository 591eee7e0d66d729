/*
 * Sends crash reports as a JSON POST to the URL taken from Settings. Configure must run first, and
 * until it sets a non-empty URL every report is dropped without a request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
namespace FutureCap.Helpers;

public static class CriticalErrorReporter
{
	private static readonly HttpClient client = new HttpClient();

	private static string errorReportUrl;

	private static string appName;

	public static void Configure(Settings settings, string appName)
	{
		errorReportUrl = settings?.ErrorReportUrl;
		CriticalErrorReporter.appName = appName;
	}

	public static void ReportCritical(string source, Exception exception, bool isTerminating)
	{
		ReportCriticalObject(source, exception, isTerminating);
	}

	public static void ReportCriticalObject(string source, object exceptionObject, bool isTerminating)
	{
		if (string.IsNullOrEmpty(errorReportUrl))
		{
			return;
		}
		try
		{
			// Blocks for up to five seconds on the send, and a failed send is swallowed so
			// reporting does not throw back into the crashing caller.
			client.PostAsJsonAsync(errorReportUrl, new { appName, source, isTerminating, exception = exceptionObject?.ToString() }).Wait(TimeSpan.FromSeconds(5));
		}
		catch
		{
		}
	}
}
