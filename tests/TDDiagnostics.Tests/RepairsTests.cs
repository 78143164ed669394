/*
 * Each test puts a temp TD install into a known broken state, runs the Analyzer, passes the result
 * to Repairs.Run for one RepairKind, and checks the files afterwards. Files that a repair removes
 * must turn up in a single stamped folder under BackupRoot. The remigration test hands the
 * Analyzer a row counter and Repairs a connection opener, both using SQLite.
 */
using TDDiagnostics.Core;

namespace TDDiagnostics.Tests;

/// <summary>The repairs that the Diagnose tab offers, run on what the Analyzer found.</summary>
public sealed class RepairsTests : IDisposable
{
    private readonly TempInstall install = new();

    public void Dispose() => install.Dispose();

    private TdPaths Paths => install.Paths;

    [Fact]
    public void Leftovers_are_set_aside_with_their_companions()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        File.WriteAllText(Paths.MigrationTempDatabase, "db");
        // The -wal companion must move with the leftover and keep its own name.
        File.WriteAllText(Paths.MigrationTempDatabase + "-wal", "wal");
        var analysis = new Analyzer(Paths).Run();

        new Repairs(Paths).Run(RepairKind.RemoveMigrationLeftovers, analysis);

        Assert.False(File.Exists(Paths.MigrationTempDatabase));
        // Exactly one stamped folder holds everything that was set aside.
        var stamp = Assert.Single(Directory.GetDirectories(Paths.BackupRoot));
        Assert.True(File.Exists(Path.Combine(stamp, "TrackOfTheDay.db.uebernahme-wal")));
        Assert.DoesNotContain(new Analyzer(Paths).Run().Findings, f => f.Repair == RepairKind.RemoveMigrationLeftovers);
    }

    [Fact]
    public void Uninitialized_database_is_set_aside()
    {
        // Without initialization, the file holds only a Scratch table and no SupportedVersions
        // row.
        TempInstall.CreateDatabase(Paths.SqliteDatabase, initialized: false);
        var analysis = new Analyzer(Paths).Run();

        new Repairs(Paths).Run(RepairKind.RemoveUninitializedDatabase, analysis);

        Assert.False(File.Exists(Paths.SqliteDatabase));
        var stamp = Assert.Single(Directory.GetDirectories(Paths.BackupRoot));
        Assert.True(File.Exists(Path.Combine(stamp, "TrackOfTheDay.db")));
    }

    [Fact]
    public void Relink_copies_the_file_into_place_and_rewrites_the_attachment()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        // The attachment is an absolute Windows path that doesn't exist here; a file with the same
        // name lies in LegacyGpxArchive for the repair to find.
        var id = TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", "Ride", @"C:\Users\x\ride.gpx");
        TempInstall.WriteGpx(Path.Combine(Paths.LegacyGpxArchive, "ride.gpx"));
        var analysis = new Analyzer(Paths).Run();

        new Repairs(Paths).Run(RepairKind.RelinkFiles, analysis);

        Assert.True(File.Exists(Path.Combine(Paths.FolderOf("Tracks"), "ride.gpx")));
        using var connection = TdSqlite.Open(Paths.SqliteDatabase, readOnly: true);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT \"Attachment\" FROM \"Tracks\" WHERE \"Id\" = {id}";
        // After relinking, the attachment holds only the file name, which resolves in the Tracks
        // folder.
        Assert.Equal("ride.gpx", command.ExecuteScalar());
        Assert.Empty(new Analyzer(Paths).Run().FileIssues);
    }

    [Fact]
    public void Remigrate_rebuilds_td8_from_the_legacy_database()
    {
        // A SQLite file with TD's tables stands in for the TD 7 database (LocalDB is Windows-only).
        var legacy = Paths.DefaultLegacyMdf;
        TempInstall.CreateDatabase(legacy);
        TempInstall.AddRow(legacy, "Tracks", "Old ride", "old.gpx", "11111111-1111-1111-1111-111111111111");
        TempInstall.AddRow(legacy, "Routes", "Old route", "old-route.gpx");
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        // Counts the rows of every TD table in the given file through SQLite, in place of a
        // LocalDB query.
        Func<string, Dictionary<string, long>> count = mdf =>
        {
            using var connection = TdSqlite.Open(mdf, readOnly: true);
            return TdPaths.AllTables.ToDictionary(t => t, t => TdSqlite.Scalar(connection, $"SELECT COUNT(*) FROM \"{t}\""));
        };
        var analysis = new Analyzer(Paths, count).Run();
        // With two legacy rows against an empty TD 8 database, remigration must be reported as an
        // error.
        Assert.Contains(analysis.Findings, f => f.Repair == RepairKind.RemigrateFromLocalDb && f.Severity == Severity.Error);

        new Repairs(Paths, mdf => TdSqlite.Open(mdf, readOnly: true)).Run(RepairKind.RemigrateFromLocalDb, analysis);

        using (var connection = TdSqlite.Open(Paths.SqliteDatabase, readOnly: true))
        {
            Assert.Equal(1, TdSqlite.Scalar(connection, "SELECT COUNT(*) FROM \"Routes\""));
            // The track keeps its legacy GUID, and the rebuilt database is initialized.
            Assert.Contains("11111111-1111-1111-1111-111111111111", TdSqlite.ReadGuids(connection, "Tracks"));
            Assert.True(TdSqlite.IsInitialized(connection));
        }
        var stamp = Assert.Single(Directory.GetDirectories(Paths.BackupRoot));
        // The previous TD 8 database is kept in the stamped folder.
        Assert.True(File.Exists(Path.Combine(stamp, "TrackOfTheDay.db")));
    }
}
