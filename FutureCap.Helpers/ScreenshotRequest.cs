/*
 * Target URL, bearer token and optional card id for one screenshot upload.
 */
namespace FutureCap.Helpers;

public class ScreenshotRequest
{
	public string Auth_token { get; set; }

	public string Api_base_url { get; set; }

	public int? Card_id { get; set; }
}
