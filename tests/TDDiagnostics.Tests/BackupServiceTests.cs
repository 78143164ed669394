using System.IO.Compression;
using System.Text.Json.Nodes;
using TDDiagnostics.Core;

namespace TDDiagnostics.Tests;

/// <summary>Backups and restores through BackupService, as the Backup tab runs them.</summary>
public sealed class BackupServiceTests : IDisposable
{
    private readonly TempInstall install = new();

    public void Dispose() => install.Dispose();

    private TdPaths Paths => install.Paths;

    private string Zip => Path.Combine(install.Root, "backup.zip");

    /// <summary>
    /// Opens read-only; id is a long, so interpolating it can only put a number into the SQL. The
    /// as-cast gives null for a missing row or a non-string value.
    /// </summary>
    private static string? Attachment(string database, long id)
    {
        using var connection = TdSqlite.Open(database, readOnly: true);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT \"Attachment\" FROM \"Tracks\" WHERE \"Id\" = {id}";
        return command.ExecuteScalar() as string;
    }

    [Fact]
    public void Round_trip_leaves_out_large_folders_and_brings_outside_files_home()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", "Ride", "ride.gpx");
        TempInstall.WriteGpx(Path.Combine(Paths.FolderOf("Tracks"), "ride.gpx"));
        // A track file outside the data folder, stored with its absolute path, so the backup must
        // carry it separately.
        var outside = Path.Combine(install.Root, "elsewhere", "trip.gpx");
        TempInstall.WriteGpx(outside, "Trip");
        var tripId = TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", "Trip", outside);
        // A file under Offline Maps, which the Documents part is expected to leave out of the zip.
        Directory.CreateDirectory(Path.Combine(Paths.DataFolder, "Offline Maps"));
        File.WriteAllText(Path.Combine(Paths.DataFolder, "Offline Maps", "tiles.bin"), "tiles");

        var manifest = new BackupService(Paths).Create(Zip, BackupParts.Documents);

        using (var zip = ZipFile.OpenRead(Zip))
        {
            Assert.DoesNotContain(zip.Entries, e => e.FullName.Contains("Offline Maps"));
            Assert.Contains(zip.Entries, e => e.FullName == "External/Tracks/trip.gpx");
            Assert.Contains(zip.Entries, e => e.FullName == "Documents/DatabaseFiles/Tracks/ride.gpx");
        }
        Assert.Equal(BackupParts.Documents, manifest.Parts);
        // The manifest records where the outside file came from.
        Assert.Equal(outside, Assert.Single(manifest.External).Original);

        // Deletes the data folder and the outside file so the restore must rebuild everything from
        // the zip alone.
        Directory.Delete(Paths.DataFolder, recursive: true);
        File.Delete(outside);
        new BackupService(Paths).Restore(Zip, BackupParts.Documents);

        Assert.True(File.Exists(Paths.SqliteDatabase));
        Assert.True(File.Exists(Path.Combine(Paths.FolderOf("Tracks"), "ride.gpx")));
        Assert.True(File.Exists(Path.Combine(Paths.FolderOf("Tracks"), "trip.gpx")));
        // After restore the outside track lives under Tracks and its row stores only the file
        // name.
        Assert.Equal("trip.gpx", Attachment(Paths.SqliteDatabase, tripId));
        // No safety zip is expected here, since nothing was left to save before restoring.
        Assert.Empty(Directory.GetFiles(Paths.BackupRoot, "Vor-Wiederherstellung-*"));
    }

    [Fact]
    public void Outside_workspace_files_of_one_name_each_come_back_with_their_own_content()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        string[] names = ["A", "B", "C"];
        // Three files in different folders all named trip.gpx, so a restore that kept only names
        // would let them overwrite each other.
        var files = names.Select(n => Path.Combine(install.Root, n, "trip.gpx")).ToList();
        for (var i = 0; i < names.Length; i++)
            TempInstall.WriteGpx(files[i], names[i]);
        Directory.CreateDirectory(Path.GetDirectoryName(Workspace.FileOf(Paths))!);
        // The workspace file is a JSON array of objects whose Filename holds each absolute path.
        File.WriteAllText(Workspace.FileOf(Paths), new JsonArray(files.Select(f => (JsonNode)new JsonObject { ["Filename"] = f }).ToArray()).ToJsonString());

        new BackupService(Paths).Create(Zip, BackupParts.Documents);
        files.ForEach(File.Delete);
        new BackupService(Paths).Restore(Zip, BackupParts.Documents);

        var restored = Workspace.ReadFilenames(Workspace.FileOf(Paths));
        // Takes the text between the first <name> tags of each restored file; getting A, B, C in
        // order proves each file kept its own content and its workspace position.
        Assert.Equal(names, restored.Select(f => File.ReadAllText(f).Split("<name>")[1].Split("</name>")[0]));
    }

    [Fact]
    public void Restore_over_an_existing_folder_first_writes_a_safety_backup()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        // The data folder stays in place, so the restore below finds existing data.
        new BackupService(Paths).Create(Zip, BackupParts.Documents);

        var notes = new BackupService(Paths).Restore(Zip, BackupParts.Documents);

        var safety = Assert.Single(Directory.GetFiles(Paths.BackupRoot, "Vor-Wiederherstellung-*.zip"));
        // The notes returned by Restore include the safety zip's path.
        Assert.Contains(safety, notes);
        // The safety zip is itself a full backup whose manifest lists the restored parts.
        Assert.Equal(BackupParts.Documents, BackupService.ReadManifest(safety).Parts);
    }

    [Fact]
    public void Portable_td7_part_carries_the_legacy_rows_and_restores_them_as_td8()
    {
        // A SQLite file with TD's tables stands in for the TD 7 database (LocalDB is Windows-only).
        TempInstall.CreateDatabase(Paths.DefaultLegacyMdf);
        TempInstall.AddRow(Paths.DefaultLegacyMdf, "Tracks", "Old ride", null, "22222222-2222-2222-2222-222222222222");
        TempInstall.AddRow(Paths.DefaultLegacyMdf, "Routes", "Old route", null);
        // Passing false for controlLocalDb and a factory that opens the mdf path as SQLite lets
        // the TD 7 part run without LocalDB.
        var service = new BackupService(Paths, controlLocalDb: false, mdf => TdSqlite.Open(mdf, readOnly: true));
        Assert.True(service.Available().HasFlag(BackupParts.Td7Portable));

        var manifest = service.Create(Zip, BackupParts.Td7Portable);

        using (var zip = ZipFile.OpenRead(Zip))
            Assert.NotNull(zip.GetEntry("Portable/TrackOfTheDay.db"));
        Assert.Equal(1, manifest.Td7Counts["Tracks"]);
        Assert.Equal(1, manifest.Td7Counts["Routes"]);

        service.Restore(Zip, BackupParts.Td7Portable);

        using var connection = TdSqlite.Open(Paths.SqliteDatabase, readOnly: true);
        // The TD 7 row's GUID must survive into the TD 8 Tracks table.
        Assert.Contains("22222222-2222-2222-2222-222222222222", TdSqlite.ReadGuids(connection, "Tracks"));
        Assert.Equal(1, TdSqlite.Scalar(connection, "SELECT COUNT(*) FROM \"Routes\""));
    }
}
