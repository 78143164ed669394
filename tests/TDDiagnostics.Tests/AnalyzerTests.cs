/*
 * Builds a throwaway TD 8 data folder through TempInstall for each test and checks what
 * Analyzer.Run reports for it: the findings with their severity and offered repair, the overall
 * severity, the file issues and the per-table row counts. Each test instance gets its own
 * TempInstall, and Dispose removes it, so tests share no files. A test sets up one healthy or
 * broken state, runs the analysis once and asserts on the result.
 */
using TDDiagnostics.Core;

namespace TDDiagnostics.Tests;

/// <summary>The diagnosis of a TD 8 data folder, as the Diagnose tab runs it.</summary>
public sealed class AnalyzerTests : IDisposable
{
    private readonly TempInstall install = new();

    public void Dispose() => install.Dispose();

    private TdPaths Paths => install.Paths;

    [Fact]
    public void Healthy_installation_gives_only_ok_and_info()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", "Ride", "ride.gpx");
        TempInstall.WriteGpx(Path.Combine(Paths.FolderOf("Tracks"), "ride.gpx"));

        var result = new Analyzer(Paths).Run();

        // Severity is compared by order, so a finding passes only at Info or below; its title
        // becomes the failure message.
        Assert.All(result.Findings, f => Assert.True(f.Severity <= Severity.Info, f.Title));
        // Besides having no warnings, the test expects the very first finding to be an Ok one.
        Assert.Equal(Severity.Ok, result.Findings[0].Severity);
        Assert.Empty(result.FileIssues);
        Assert.Equal(1, result.SqliteCounts!["Tracks"]);
    }

    [Fact]
    public void Migration_leftover_is_a_warning_with_its_repair()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        // Only the presence of the migration temp file matters here; its one-character content is
        // not a database.
        File.WriteAllText(Paths.MigrationTempDatabase, "x");

        var result = new Analyzer(Paths).Run();

        var finding = Assert.Single(result.Findings, f => f.Repair == RepairKind.RemoveMigrationLeftovers);
        Assert.Equal(Severity.Warning, finding.Severity);
        Assert.Equal(Severity.Warning, result.Overall);
    }

    [Fact]
    public void Uninitialized_database_offers_to_set_it_aside()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase, initialized: false);

        var result = new Analyzer(Paths).Run();

        Assert.False(result.SqliteInitialized);
        Assert.Contains(result.Findings, f => f.Repair == RepairKind.RemoveUninitializedDatabase);
    }

    [Fact]
    public void Damaged_database_is_reported_once_instead_of_ending_the_analysis()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        // A hundred rows with 1000-character names make the file span many 4096-byte pages, about
        // 100 000 bytes of names, so the damage below lands on used pages.
        for (var i = 0; i < 100; i++)
            TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", new string('x', 1000), "ride.gpx");
        // Closes pooled connections so no open connection holds the file while its bytes are
        // overwritten.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var bytes = File.ReadAllBytes(Paths.SqliteDatabase);
        // Overwrites two pages starting three pages before the end, for example bytes length-12288
        // up to length-4096, leaving the last page intact.
        Array.Fill(bytes, (byte)'Z', bytes.Length - 3 * 4096, 2 * 4096);
        File.WriteAllBytes(Paths.SqliteDatabase, bytes);

        var result = new Analyzer(Paths).Run();

        Assert.Equal(Severity.Error, result.Overall);
        // Single means the damage yields exactly one unreadable-database finding, not an exception
        // and not one finding per table.
        Assert.Single(result.Findings, f => f.Title == L.T("F.Td8Unreadable.Title"));
    }

    [Fact]
    public void Track_file_left_in_the_old_archive_offers_relinking()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        // The stored attachment is an absolute path that does not exist, while a file of the same
        // name sits in the legacy archive.
        TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", "Ride", @"C:\Users\x\ride.gpx");
        TempInstall.WriteGpx(Path.Combine(Paths.LegacyGpxArchive, "ride.gpx"));

        var result = new Analyzer(Paths).Run();

        Assert.Contains(result.Findings, f => f.Repair == RepairKind.RelinkFiles);
        Assert.Equal(FileState.InLegacyArchive, Assert.Single(result.FileIssues).State);
    }

    [Fact]
    public void Track_file_found_nowhere_is_an_error()
    {
        TempInstall.CreateDatabase(Paths.SqliteDatabase);
        TempInstall.AddRow(Paths.SqliteDatabase, "Tracks", "Lost", "lost.gpx");

        var result = new Analyzer(Paths).Run();

        Assert.Equal(Severity.Error, result.Overall);
        Assert.Equal(FileState.Missing, Assert.Single(result.FileIssues).State);
        // With no copy found anywhere the test expects an error but no relink repair.
        Assert.DoesNotContain(result.Findings, f => f.Repair == RepairKind.RelinkFiles);
    }
}
