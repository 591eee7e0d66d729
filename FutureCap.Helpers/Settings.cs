/*
 * Loads settings JSON from a MelleNix folder under the user's application-data directory. When the
 * file is missing it falls back to defaults and can also write them out.
 */
using System;
using System.IO;
using System.Text.Json;
namespace FutureCap.Helpers;

public class Settings
{
	public string ErrorReportUrl { get; set; } = string.Empty;

	public static Settings GetSettings(string fileName, bool createIfMissing)
	{
		string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleNix", fileName);
		if (File.Exists(path))
		{
			// A file that holds JSON null yields defaults instead of null.
			return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
		}
		Settings settings = new Settings();
		if (createIfMissing)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
		}
		return settings;
	}
}
