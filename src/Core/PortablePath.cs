namespace TDDiagnostics.Core;

/// <summary>
/// Parses absolute file paths with purely textual rules. Every function here works on both kinds of
/// separator it finds in the text, whichever platform it runs on.
/// </summary>
public static class PortablePath
{
    /// <summary>The filename part of <paramref name="value" />, or null when there is none.</summary>
    public static string? FileName(string value)
    {
        // Blank or whitespace-only input has no filename; returning early also keeps the index
        // arithmetic below off an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var index = value.LastIndexOfAny(['\\', '/']);
        // With no separator the whole value is the candidate name, e.g. "a.gpx" stays "a.gpx";
        // "C:\x\a.gpx" gives "a.gpx".
        var file = index >= 0 ? value[(index + 1)..] : value;
        // A drive-relative name such as "C:file" keeps its drive prefix; strip it so only the
        // filename remains.
        if (file.Length >= 2 && file[1] == ':')
        {
            file = file[2..];
        }

        // A path ending in a separator, or a bare "C:", leaves nothing, which is reported as null
        // rather than empty.
        return file.Length == 0 ? null : file;
    }

    /// <summary>Whether the path is anchored to a filesystem root: a drive letter with its separator,
    /// a UNC share or a leading slash.</summary>
    public static bool IsRooted(string value) => value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && value[2] is '\\' or '/' || value.StartsWith('/') || value.StartsWith("\\\\");

    /// <summary>Whether the value carries a directory or drive part.</summary>
    public static bool HasDirectory(string value) => value.IndexOfAny(['\\', '/', ':']) >= 0;
}
