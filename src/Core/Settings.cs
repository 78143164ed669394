using System.Text.Json;

namespace TDDiagnostics.Core;

/// <summary>
/// This tool's own settings, in %AppData%\TD-Diagnostics\settings.json.
/// Never throws - a setting that cannot be read or written must not block anything else.
/// </summary>
public static class Settings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TD-Diagnostics", "settings.json");

    public static string? Read(string key)
    {
        try
        {
            // A missing file, bad JSON or an absent key all give null.
            return File.Exists(FilePath)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) is { } values
                && values.TryGetValue(key, out var value)
                    ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Write(string key, string value)
    {
        try
        {
            // Rereads the file so other keys already stored are kept; unreadable existing content
            // makes the whole write fail and be dropped.
            var values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? []
                : [];
            values[key] = value;
            // The tool's folder under AppData may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
        catch (Exception)
        {
            // A lost choice is no reason to fail the program it is about.
        }
    }
}
