/*
 * Builds a transfer package with MakePackage, a manifest plus three GPX entries and one POI image,
 * and imports it with CrossgradeImporter into temp Folders: into a TD Avalonia database twice to
 * check duplicate handling, and into a GSR archive as a batch folder. Another test checks that
 * Crossgrade.ReadManifest refuses zips that are not packages. GpxIdentifierTests checks that the
 * GPX identifier used by the duplicate check stays the same across UI languages. Both classes run
 * in the serial collection because they compare text under L's current culture, which they share
 * with other tests.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using TDDiagnostics.Core;
using TDDiagnostics.Core.Crossgrade;

namespace TDDiagnostics.Tests;

/// <summary>
/// Importing a transfer package, as the Crossgrade tab runs it, on temp Folders. Serial, since the
/// reports are compared in the current language.
/// </summary>
[Collection(Serial.Name)]
public sealed class CrossgradeTests : IDisposable
{
    private readonly TempInstall install = new();
    private readonly Folders folders;

    public CrossgradeTests()
    {
        // Only Documents is created up front; the import is left to create whatever else it needs.
        folders = new Folders(Path.Combine(install.Root, "Documents"), Path.Combine(install.Root, "AppData"), Path.Combine(install.Root, "Local"));
        Directory.CreateDirectory(folders.Documents);
    }

    public void Dispose() => install.Dispose();

    /// <summary>
    /// Round-trips an anonymous object through JSON to get the JsonElement dictionary a CrossItem
    /// row holds, as if read from a package.
    /// </summary>
    private static Dictionary<string, JsonElement> Row(object values) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(values))!;

    /// <summary>A package as another edition writes it: manifest and the files it names.</summary>
    private string MakePackage(object? manifestOverride = null)
    {
        // Two items carry database rows with GUIDs, the GpxFile item has none and is also the one
        // session entry, and the POI points to an image entry.
        var manifest = new CrossgradeManifest
        {
            Source = Product.TdWpf, Created = new DateTime(2024, 6, 1), Machine = "OLD-PC", Parts = CrossParts.All,
            Settings = new CommonSettings { MapMode = "OSMTopoMap", DistanceUnit = "mi", Language = "de-DE" },
            Items =
            [
                new CrossItem { Kind = "Track", Name = "Alps", Guid = "aaaaaaaa-0000-0000-0000-000000000001", Entry = "Items/alps.gpx",
                    Row = Row(new { GUID = "aaaaaaaa-0000-0000-0000-000000000001", Name = "Alps", Distance = 120.5, HashTags = "#alps" }) },
                new CrossItem { Kind = "Route", Name = "Lake", Guid = "bbbbbbbb-0000-0000-0000-000000000002", Entry = "Items/lake.gpx",
                    Row = Row(new { GUID = "bbbbbbbb-0000-0000-0000-000000000002", Name = "Lake", Distance = 30.0 }) },
                new CrossItem { Kind = "GpxFile", Name = "Loose", Entry = "Items/loose.gpx" },
            ],
            Pois = [new CrossPoi { Name = "Cafe", Guid = "cccccccc-0000-0000-0000-000000000003", Latitude = 48.1, Longitude = 11.5,
                Type = "Food", Category = "Cafe", Image = "Images/cafe.jpg" }],
            Session = [new CrossSession { Name = "Loose", Entry = "Items/loose.gpx", Type = 1, Selected = true }],
        };
        var zipPath = Path.Combine(install.Root, "package.zip");
        // ZipFile.Open in Create mode fails on an existing file, and
        // ReadManifest_refuses_what_is_no_package builds a package more than once at this path.
        File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry(CrossgradeManifest.FileName).Open()))
            writer.Write(JsonSerializer.Serialize(manifestOverride ?? manifest, CrossgradeManifest.Json));
        foreach (var (entry, name) in new[] { ("Items/alps.gpx", "Alps"), ("Items/lake.gpx", "Lake"), ("Items/loose.gpx", "Loose") })
        {
            var file = Path.Combine(install.Root, "gpx", name + ".gpx");
            TempInstall.WriteGpx(file, name);
            zip.CreateEntryFromFile(file, entry);
        }
        using (var image = zip.CreateEntry("Images/cafe.jpg").Open())
            image.Write([0xFF, 0xD8, 0xFF]);
        return zipPath;
    }

    private static long Count(string database, string sql)
    {
        using var connection = TdSqlite.Open(database, readOnly: true);
        return TdSqlite.Scalar(connection, sql);
    }

    [Fact]
    public void Package_imports_into_td_once_and_a_second_import_adds_nothing()
    {
        var target = new Variant(Product.TdAvalonia, folders);
        TempInstall.CreateDatabase(target.Database);
        var zip = MakePackage();

        var report = new CrossgradeImporter(target).Import(zip, CrossParts.All);

        var db = target.Database;
        // Two tracks: Alps and the loose GPX file, which becomes a track; Lake is the one route.
        Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM \"Tracks\""));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM \"Routes\""));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM \"Tracks\" WHERE \"Source\" = 'Crossgrade' AND \"Name\" = 'Loose'"));
        // Row values such as HashTags carry over, and Attachment holds only the file name.
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM \"Tracks\" WHERE \"HashTags\" = '#alps' AND \"Attachment\" = 'alps.gpx'"));
        // The POI is linked to a type and a category matched by name, and its image is stored by
        // file name.
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM \"POIs\" p JOIN \"POITypes\" t ON t.\"Id\" = p.\"POITypeId\" JOIN \"POICategories\" c ON c.\"Id\" = p.\"POICategoryId\" WHERE t.\"Name\" = 'Food' AND c.\"Name\" = 'Cafe' AND p.\"Attachment\" = 'cafe.jpg'"));
        var paths = new TdPaths(target.DataRoot, install.Root);
        Assert.True(File.Exists(Path.Combine(paths.FolderOf("Tracks"), "alps.gpx")));
        Assert.True(File.Exists(Path.Combine(paths.FolderOf("Routes"), "lake.gpx")));
        Assert.True(File.Exists(Path.Combine(paths.FolderOf("POIs"), "cafe.jpg")));
        // Analyzer finds no file issues, so every imported attachment resolves in the data folder.
        Assert.Empty(new Analyzer(paths).Run().FileIssues);
        // The session entry is rewritten to point at an existing local copy of loose.gpx.
        var session = Assert.Single(Workspace.ReadFilenames(target.SessionFile));
        Assert.Equal("loose.gpx", Path.GetFileName(session));
        Assert.True(File.Exists(session));
        Assert.Equal("OSMTopoMap", SettingsStore.ReadJsonString(target.SettingsJson, "MapMode"));
        Assert.Equal("mi", SettingsStore.ReadJsonString(target.SettingsJson, "DistanceUnit"));
        // Before importing, a safety backup named after the target product is written into the
        // TDD-Sicherungen folder.
        Assert.Single(Directory.GetFiles(Path.Combine(target.DataRoot, "TDD-Sicherungen"), "Vor-Crossgrade-TdAvalonia-*.zip"));

        // A second import within the same second would produce the same safety-backup name.
        Thread.Sleep(1100); // the safety backup is named to the second
        var again = new CrossgradeImporter(target).Import(zip, CrossParts.All);

        // Counts stay as after the first import: nothing is added twice.
        Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM \"Tracks\""));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM \"Routes\""));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM \"POIs\""));
        // The second report gives 3 for its duplicates line and 0 for its workspace line, and so
        // differs from the first report.
        Assert.Contains(L.T("X.R.Duplicates", 3), again);
        Assert.Contains(L.T("X.R.Workspace", 0), again);
        Assert.NotEqual(report, again);
    }

    [Fact]
    public void Package_imports_into_a_gsr_archive_as_a_batch_folder()
    {
        var target = new Variant(Product.GsrAvalonia, folders);
        var zip = MakePackage();

        // Only tracks and routes and POIs are imported, so no settings or session are written.
        new CrossgradeImporter(target).Import(zip, CrossParts.TracksAndRoutes | CrossParts.Pois);

        // The import makes one batch subfolder; files inside are named after the item names, e.g.
        // Alps.gpx rather than alps.gpx.
        var batch = Assert.Single(Directory.GetDirectories(target.ArchiveRoot));
        Assert.True(File.Exists(Path.Combine(batch, "Tracks", "Alps.gpx")));
        Assert.True(File.Exists(Path.Combine(batch, "Tracks", "Loose.gpx")));
        Assert.True(File.Exists(Path.Combine(batch, "Routes", "Lake.gpx")));
        // All POIs go into one POIs.gpx, and their images into POI-Bilder.
        Assert.Contains("Cafe", File.ReadAllText(Path.Combine(batch, "POIs.gpx")));
        Assert.True(File.Exists(Path.Combine(batch, "POI-Bilder", "cafe.jpg")));
    }

    [Fact]
    public void ReadManifest_refuses_what_is_no_package()
    {
        var plain = Path.Combine(install.Root, "plain.zip");
        // A zip without the manifest entry.
        using (var zip = ZipFile.Open(plain, ZipArchiveMode.Create))
            zip.CreateEntry("readme.txt");
        Assert.Throws<InvalidDataException>(() => Crossgrade.ReadManifest(plain));

        // A manifest entry that is present but describes something else.
        var foreign = MakePackage(new { Kind = "Something else", Format = 1 });
        Assert.Throws<InvalidDataException>(() => Crossgrade.ReadManifest(foreign));
        // A genuine package passes and its source edition is read back.
        Assert.Equal(Product.TdWpf, Crossgrade.ReadManifest(MakePackage()).Source);
    }
}

/// <summary>The duplicate check must not depend on the UI language.</summary>
[Collection(Serial.Name)]
public sealed class GpxIdentifierTests
{
    /// <summary>
    /// Runs under Avalonia's headless xUnit support.
    /// </summary>
    [AvaloniaFact]
    public void Identifier_is_the_same_in_every_language()
    {
        using var install = new TempInstall();
        var file = Path.Combine(install.Root, "ride.gpx");
        TempInstall.WriteGpx(file);
        // The current culture is saved and restored in finally, so a failure does not leave later
        // serial tests in German.
        var before = L.Culture;
        try
        {
            L.Set("en-GB");
            var english = Assert.Single(GpxTools.Read(file)).Identifier;
            L.Set("de-DE");
            Assert.Equal(english, Assert.Single(GpxTools.Read(file)).Identifier);
            // The identifier's second field, split on '|', uses a point in both languages, where
            // de-DE formatting would write a comma.
            Assert.Contains(".", english.Split('|')[1]);
        }
        finally
        {
            L.Set(before);
        }
    }
}
