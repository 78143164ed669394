using System.IO.Compression;
using System.Text.Json;

namespace TDDiagnostics.Core.Crossgrade;

/// <summary>
/// The checks before a crossgrade import: nothing of TD may run, and the package must be one.
/// </summary>
public static class Crossgrade
{
    /// <summary>Throws while TD runs, since it holds the target's database and settings open.</summary>
    public static void EnsureNothingRunning()
    {
        if (Analyzer.IsTdRunning())
            throw new InvalidOperationException(L.T("E.TdRunning"));
    }

    /// <summary>Reads the package's manifest; throws InvalidDataException when the file is no package.</summary>
    public static CrossgradeManifest ReadManifest(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.GetEntry(CrossgradeManifest.FileName) ?? throw new InvalidDataException(L.T("E.NoPackage"));
        using var stream = entry.Open();
        var manifest = JsonSerializer.Deserialize<CrossgradeManifest>(stream, CrossgradeManifest.Json);
        return manifest is { Kind: CrossgradeManifest.Marker } ? manifest : throw new InvalidDataException(L.T("E.NoPackage"));
    }
}
