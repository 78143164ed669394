using System.Text.Json;
using System.Text.Json.Nodes;

namespace TDDiagnostics.Core;

/// <summary>
/// The workspace file in the data folder's Settings\TracksAndRoutes.json: the plain JSON array behind
/// the list of loaded track and route files. Each entry's Filename can be read and re-pointed.
/// </summary>
public static class Workspace
{
    /// <summary>The open-file list of a certain installation.</summary>
    public static string FileOf(TdPaths paths) => Path.Combine(paths.DataFolder, "Settings", "TracksAndRoutes.json");

    /// <summary>The stored filenames, in order.</summary>
    public static List<string> ReadFilenames(string file)
    {
        var names = new List<string>();
        try
        {
            if (!File.Exists(file))
            {
                return names;
            }

            // Anything other than a top-level array, including a single object, yields an empty
            // list.
            if (JsonNode.Parse(File.ReadAllText(file)) is JsonArray array)
            {
                foreach (var entry in array.OfType<JsonObject>())
                {
                    // A Filename that is not a JSON string makes GetValue throw, which ends the
                    // whole read with the names gathered so far.
                    var name = entry["Filename"]?.GetValue<string>();
                    if (name != null && name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }
        }
        catch (Exception)
        {
            // An unreadable workspace file only costs the comparison, not the check.
        }

        return names;
    }

    /// <summary>
    /// Points every entry whose filename is listed in <paramref name="map" /> at its replacement.
    /// <paramref name="map" /> keys are the old paths, matched ordinal; entries not listed are left
    /// alone. Written only when something changed. Returns the number of re-pointed entries.
    /// </summary>
    public static int Rewrite(string file, IReadOnlyDictionary<string, string> map)
    {
        if (map.Count == 0 || !File.Exists(file))
        {
            // Nothing to re-point - leave a file we might not understand untouched.
            return 0;
        }

        try
        {
            // A file that is not a top-level array is left as it is and counts as zero changes.
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonArray array)
            {
                return 0;
            }

            var changed = 0;
            foreach (var entry in array.OfType<JsonObject>())
            {
                var old = entry["Filename"]?.GetValue<string>();
                // Lookup uses the dictionary's own comparer, so keys must match the stored text
                // exactly as documented.
                if (old != null && map.TryGetValue(old, out var replacement))
                {
                    entry["Filename"] = replacement;
                    changed++;
                }
            }

            if (changed > 0)
            {
                // Writing to a sibling file and then moving it over the original keeps a crash
                // mid-write from leaving a truncated workspace.
                var temp = file + ".tmp";
                File.WriteAllText(temp, array.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, file, overwrite: true);
            }

            return changed;
        }
        catch (Exception)
        {
            // Any failure reports zero re-pointed entries; if it happens after the move, the
            // changes are on disk but not counted.
            return 0;
        }
    }
}
