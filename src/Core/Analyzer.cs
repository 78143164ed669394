/*
 * Checks an older LocalDb database file and a newer SQLite database, plus the attachment files the
 * SQLite records point to, and gathers the results as Findings in an AnalysisResult. Run fixes the
 * order: process check, data folder check, legacy counting (unless skipped), SQLite checks and
 * counts, count comparison, then file classification. Later steps read what earlier ones stored on
 * the result (LegacyMdf, LegacyCounts, SqliteCounts, SqliteInitialized, Td8OnlyRecords), so the
 * order cannot be changed freely. ExternalFile and BackupManifest at the end are plain settable
 * data holders with defaults.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace TDDiagnostics.Core;

public sealed class Analyzer
{
    /// <summary>
    /// Any one of these names having a running process is enough for the probe to report true.
    /// </summary>
    private static readonly string[] TdProcessNames = ["TrackOfTheDay", "TrackOfTheDay.App", "Track of the Day"];

    // Override in tests.
    internal static Func<bool> TdRunningProbe = () => TdProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0);

    private readonly TdPaths paths;
    /// <summary>
    /// When set, this replaces LocalDb counting in AnalyzeLegacy and also makes CountTd8OnlyRecords
    /// return 0 without opening LocalDb.
    /// </summary>
    private readonly Func<string, Dictionary<string, long>>? legacyCounter;
    private readonly bool checkLocalDb;
    private readonly bool skipLegacy;

    public Analyzer(TdPaths paths, Func<string, Dictionary<string, long>>? legacyCounter = null, bool checkLocalDb = true, bool skipLegacy = false)
    {
        this.paths = paths;
        this.legacyCounter = legacyCounter;
        // Forced to false off Windows, so the failure path in AnalyzeLegacy never calls
        // RunSqlLocalDb there and reports the file as unreadable instead.
        this.checkLocalDb = checkLocalDb && OperatingSystem.IsWindows();
        this.skipLegacy = skipLegacy;
    }

    public static bool IsTdRunning() => TdRunningProbe();

    /// <summary>
    /// Returns a new result each call; progress, when given, receives a message before each of the
    /// legacy, SQLite and file stages.
    /// </summary>
    public AnalysisResult Run(Action<string>? progress = null)
    {
        var result = new AnalysisResult { Paths = paths };
        result.TdRunning = IsTdRunning();
        if (result.TdRunning)
        {
            result.Findings.Add(new Finding(Severity.Warning,
                L.T("F.TdRunning.Title"),
                L.T("F.TdRunning.Detail")));
        }
        // A missing data folder is only a warning; the remaining checks still run against the
        // configured paths.
        if (!Directory.Exists(paths.DataFolder))
        {
            result.Findings.Add(new Finding(Severity.Warning,
                L.T("F.NoDataFolder.Title"),
                L.T("F.NoDataFolder.Detail", paths.DataFolder)));
        }

        if (!skipLegacy)
        {
            progress?.Invoke(L.T("P.CheckTd7"));
            AnalyzeLegacy(result);
        }
        progress?.Invoke(L.T("P.CheckTd8"));
        // AnalyzeSqlite must follow AnalyzeLegacy because it reads LegacyMdf and LegacyCounts to
        // pick findings and repair kinds, and Compare needs both count dictionaries.
        AnalyzeSqlite(result);
        Compare(result);
        // File checks read the record tables, so they run only when the SQLite database exists and
        // is initialized; a database that fails while they read it is reported as unreadable.
        if (result.SqliteInitialized)
        {
            progress?.Invoke(L.T("P.CheckFiles"));
            try { AnalyzeFiles(result); }
            catch (Exception ex)
            {
                // The same failure, already met while counting, is listed only once.
                var unreadable = new Finding(Severity.Error, L.T("F.Td8Unreadable.Title"),
                    paths.SqliteDatabase + "\n" + L.T("F.Error", ex.Message),
                    result.LegacyCounts != null ? RepairKind.RemigrateFromLocalDb : null);
                if (!result.Findings.Contains(unreadable)) result.Findings.Add(unreadable);
            }
        }

        // The Ok summary goes first only when no finding is above Info; an empty findings list
        // also passes All and gets it.
        if (result.Findings.All(f => f.Severity <= Severity.Info))
            result.Findings.Insert(0, new Finding(Severity.Ok, L.T("F.AllOk.Title"), L.T("F.AllOk.Detail")));
        return result;
    }

    private void AnalyzeLegacy(AnalysisResult result)
    {
        // The first candidate is the one counted; any others are only named in the detail text.
        var candidates = LocalDb.FindLegacyMdfCandidates(paths).ToList();
        // On Windows an empty candidate list still yields an Info finding below; elsewhere it
        // yields nothing.
        if (candidates.Count == 0 && !OperatingSystem.IsWindows())
        {
            // Not on Windows and no old database found: nothing to check.
            return;
        }
        if (candidates.Count == 0)
        {
            result.Findings.Add(new Finding(Severity.Info, L.T("F.NoTd7.Title"),
                L.T("F.NoTd7.Detail", paths.DefaultLegacyMdf)));
            return;
        }
        result.LegacyMdf = candidates[0];
        var fi = new FileInfo(result.LegacyMdf);
        // Size is shown in MiB: a 5,242,880-byte file gives 5.0.
        var detail = result.LegacyMdf + "\n" + L.T("F.FileInfo", fi.Length / 1024.0 / 1024.0, fi.LastWriteTime);
        if (candidates.Count > 1)
            detail += "\n" + L.T("F.MoreLocations", string.Join(", ", candidates.Skip(1)));
        try
        {
            result.LegacyCounts = legacyCounter != null ? legacyCounter(result.LegacyMdf) : CountWithLocalDb(result.LegacyMdf);
            result.Findings.Add(new Finding(Severity.Info, L.T("F.Td7Ok.Title"), detail));
        }
        catch (Exception ex)
        {
            // A null reply to "info" is taken to mean LocalDb is unavailable; with checkLocalDb
            // false this branch is skipped and the error goes to the unreadable case without
            // instance details.
            var noLocalDb = checkLocalDb && LocalDb.RunSqlLocalDb("info") == null;
            if (noLocalDb)
            {
                result.Findings.Add(new Finding(Severity.Error, L.T("F.NoLocalDb.Title"),
                    detail + "\n" + L.T("F.NoLocalDb.Detail")));
            }
            else
            {
                // Only the second element of the returned tuple is appended, and only when the
                // call returns non-null.
                var names = checkLocalDb ? LocalDb.RunSqlLocalDb($"info {LocalDb.InstanceName}")?.Item2 : null;
                result.Findings.Add(new Finding(Severity.Error, L.T("F.Td7Unreadable.Title"),
                    detail + "\n" + L.T("F.Error", ex.Message) +
                    (names != null ? "\n" + L.T("F.LocalDbInstance") + "\n" + names : "") + "\n" +
                    L.T("F.Td7Unreadable.Detail"),
                    RepairKind.RestartLocalDb));
            }
        }
    }

    private static Dictionary<string, long> CountWithLocalDb(string mdf)
    {
        using var con = LocalDb.Open(mdf);
        return LocalDb.CountRows(con);
    }

    private void AnalyzeSqlite(AnalysisResult result)
    {
        // Temporary migration files and their companions are reported even when the main SQLite
        // database is absent.
        var leftovers = TdPaths.WithCompanions(paths.MigrationTempDatabase).Where(File.Exists).ToList();
        if (leftovers.Count > 0)
        {
            result.Findings.Add(new Finding(Severity.Warning, L.T("F.Leftovers.Title"),
                L.T("F.Leftovers.Detail", string.Join("\n", leftovers)),
                RepairKind.RemoveMigrationLeftovers));
        }
        // Without the database file, SqliteCounts stays null and SqliteInitialized false, so
        // Compare and the file checks both do nothing.
        if (!File.Exists(paths.SqliteDatabase))
        {
            if (result.LegacyMdf != null)
                result.Findings.Add(new Finding(Severity.Warning, L.T("F.NeverMigrated.Title"),
                    L.T("F.NeverMigrated.Detail", paths.SqliteDatabase)));
            else
                result.Findings.Add(new Finding(Severity.Info, L.T("F.NoTd8.Title"),
                    L.T("F.NoTd8.Detail", paths.SqliteDatabase)));
            return;
        }
        try
        {
            using var con = TdSqlite.Open(paths.SqliteDatabase, true);
            result.SqliteInitialized = TdSqlite.IsInitialized(con);
            // Returning here leaves SqliteCounts null, so Compare reports nothing for an
            // uninitialized database.
            if (!result.SqliteInitialized)
            {
                result.Findings.Add(new Finding(Severity.Warning, L.T("F.EmptyShell.Title"),
                    L.T("F.EmptyShell.Detail", paths.SqliteDatabase),
                    RepairKind.RemoveUninitializedDatabase));
                return;
            }
            var check = TdSqlite.QuickCheck(con);
            // A quick_check reply other than "ok" (in any case) adds an Error, but counting still
            // continues on the same connection.
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                result.Findings.Add(new Finding(Severity.Error, L.T("F.Corrupt.Title"), "PRAGMA quick_check: " + check,
                    result.LegacyCounts != null ? RepairKind.RemigrateFromLocalDb : null));
            result.SqliteCounts = new Dictionary<string, long>();
            // Tables that do not exist get no entry; Compare reads them as 0 through
            // GetValueOrDefault.
            foreach (var table in TdPaths.AllTables)
            {
                if (TdSqlite.TableExists(con, table))
                    result.SqliteCounts[table] = TdSqlite.Scalar(con, "SELECT COUNT(*) FROM \"" + table + "\"");
            }
            var fi = new FileInfo(paths.SqliteDatabase);
            var versions = TdSqlite.ReadVersions(con);
            result.Findings.Add(new Finding(Severity.Info, L.T("F.Td8Ok.Title"),
                paths.SqliteDatabase + "\n" + L.T("F.FileInfo", fi.Length / 1024.0 / 1024.0, fi.LastWriteTime) +
                "\n" + L.T("F.Versions", versions.Count > 0 ? string.Join(", ", versions) : "–")));

            // Both are required: a found legacy file and a successful legacy count.
            if (result.LegacyMdf != null && result.LegacyCounts != null)
                result.Td8OnlyRecords = CountTd8OnlyRecords(con, result.LegacyMdf);
        }
        catch (Exception ex)
        {
            result.Findings.Add(new Finding(Severity.Error, L.T("F.Td8Unreadable.Title"),
                paths.SqliteDatabase + "\n" + L.T("F.Error", ex.Message),
                result.LegacyCounts != null ? RepairKind.RemigrateFromLocalDb : null));
        }
    }

    /// Counts TD8 records whose GUID does not exist in TD7.
    private int CountTd8OnlyRecords(SqliteConnection connection, string mdf)
    {
        if (legacyCounter != null) return 0; // testing shortcut
        try
        {
            using var con = LocalDb.Open(mdf);
            var onlyInTd8 = 0;
            foreach (var table in TdPaths.RecordTables)
            {
                var legacy = LocalDb.ReadGuids(con, table);
                onlyInTd8 += TdSqlite.ReadGuids(connection, table).Count(guid => !legacy.Contains(guid));
            }
            return onlyInTd8;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Does nothing unless both legacy and SQLite counts exist; otherwise adds exactly one finding,
    /// Ok or Error.
    /// </summary>
    private static void Compare(AnalysisResult result)
    {
        if (result.LegacyCounts == null || result.SqliteCounts == null) return;
        // A table counts as missing only when the legacy count is higher: legacy 120, SQLite 118
        // is listed; legacy 5, SQLite 7 is not.
        var missing = TdPaths.AllTables.Where(t => result.LegacyCounts.GetValueOrDefault(t) > result.SqliteCounts.GetValueOrDefault(t)).ToList();
        if (missing.Count == 0)
        {
            result.Findings.Add(new Finding(Severity.Ok, L.T("F.Complete.Title"),
                string.Join(", ", TdPaths.RecordTables.Select(t => $"{t}: {result.SqliteCounts.GetValueOrDefault(t):N0}"))));
            return;
        }
        // TD8 without any records: nothing was migrated
        var nothingMigrated = TdPaths.RecordTables.All(t => result.SqliteCounts.GetValueOrDefault(t) == 0);
        // A table enters missing only when its legacy value exceeds a COUNT(*) result of at least
        // 0, so the direct LegacyCounts[t] lookup finds a key.
        var detail = string.Join("\n", missing.Select(t => $"{t}: TD7 {result.LegacyCounts[t]:N0}, TD8 {result.SqliteCounts.GetValueOrDefault(t):N0}"));
        detail += "\n" + L.T("F.Incomplete.Detail", result.Paths.BackupRoot);
        if (result.Td8OnlyRecords > 0)
            detail += "\n" + L.T("F.Incomplete.Td8Only", result.Td8OnlyRecords);
        result.Findings.Add(new Finding(Severity.Error,
            nothingMigrated ? L.T("F.Td8Empty.Title") : L.T("F.Incomplete.Title"),
            detail, RepairKind.RemigrateFromLocalDb));
    }

    /// <summary>
    /// Opens its own connection; exceptions escape to Run, which turns them into an unreadable
    /// finding.
    /// </summary>
    private void AnalyzeFiles(AnalysisResult result)
    {
        // The cache folder is indexed once and shared by every table.
        var cache = Index(paths.Cache);
        var issues = new List<FileIssue>();
        var inPlace = 0;
        using (var con = TdSqlite.Open(paths.SqliteDatabase, true))
        {
            foreach (var table in TdPaths.RecordTables)
            {
                if (!TdSqlite.TableExists(con, table)) continue;
                var targetIndex = Index(paths.FolderOf(table));
                var legacyIndex = Index(paths.LegacyFolderOf(table));
                using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT \"Id\", \"Name\", \"GUID\", \"Attachment\" FROM \"" + table + "\"";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Null columns map to Id 0 and Name "?"; a null GUID or Attachment is passed
                    // on as null.
                    var id = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                    var name = reader.IsDBNull(1) ? "?" : Convert.ToString(reader.GetValue(1))!;
                    var guid = reader.IsDBNull(2) ? null : Convert.ToString(reader.GetValue(2));
                    var attachment = reader.IsDBNull(3) ? null : Convert.ToString(reader.GetValue(3));
                    var issue = Classify(table, id, name, guid, attachment, targetIndex, legacyIndex, cache);
                    if (issue == null) inPlace++;
                    else issues.Add(issue);
                }
            }
        }
        result.FileIssues.AddRange(issues);
        var moved = issues.Count(i => i.State == FileState.InLegacyArchive);
        var elsewhere = issues.Count(i => i.State == FileState.FoundElsewhere);
        var missing = issues.Count(i => i.State == FileState.Missing);
        var outdated = issues.Count(i => i.State == FileState.InPlace); // file in place, but the recorded value differs
        if (moved + elsewhere + outdated > 0)
        {
            // Any file found elsewhere makes this a Warning; moved or outdated entries alone keep
            // it at Info.
            result.Findings.Add(new Finding(elsewhere > 0 ? Severity.Warning : Severity.Info,
                L.T("F.FilesNotMoved.Title"),
                L.T("F.FilesNotMoved.Detail", moved, elsewhere, outdated), RepairKind.RelinkFiles));
        }
        if (missing > 0)
        {
            // At most 12 records are listed: with 15 missing, 12 lines follow plus a note for the
            // other 3.
            result.Findings.Add(new Finding(Severity.Error, L.T("F.Missing.Title", missing),
                string.Join("\n", issues.Where(i => i.State == FileState.Missing).Take(12)
                    .Select(i => $"{i.Table} #{i.Id} \"{i.Name}\": {i.Attachment ?? "–"}")) +
                (missing > 12 ? "\n" + L.T("F.Missing.More", missing - 12) : "") +
                "\n" + L.T("F.Missing.Detail")));
        }
        // The Ok file finding appears only when no issue of any state was recorded.
        if (missing == 0 && moved + elsewhere + outdated == 0)
            result.Findings.Add(new Finding(Severity.Ok, L.T("F.FilesOk.Title"), L.T("F.FilesOk.Detail", inPlace, paths.DatabaseFilesRoot)));
    }

    /// <summary>
    /// Returns null when the record's file is where it belongs; otherwise tries in turn the target
    /// folder, the legacy folder, the recorded path, the cache (not for POIs) and a GUID match in
    /// the legacy folder, and reports Missing if all fail.
    /// </summary>
    internal static FileIssue? Classify(string table, long id, string name, string? guid, string? attachment,
        Dictionary<string, string> targetIndex, Dictionary<string, string> legacyIndex, Dictionary<string, string> cacheIndex)
    {
        var fileName = SafeFileName(attachment);
        string? foundByGuid = null;
        // A POI whose GUID-named .jpg is in neither index falls through to the next check, which
        // returns null for POIs, so it is never reported Missing.
        if (fileName == null && table == "POIs" && !string.IsNullOrEmpty(guid))
        {
            // POIs without an attachment are looked up by GUID.
            var byGuid = guid + ".jpg";
            if (targetIndex.ContainsKey(byGuid)) return null;
            if (legacyIndex.TryGetValue(byGuid, out var p)) return new FileIssue(table, id, name, attachment, FileState.InLegacyArchive, p);
        }

        if (fileName == null)
        {
            return table == "POIs" ? null : new FileIssue(table, id, name, attachment, FileState.Missing, null);
        }

        // The lookup ignores case but the comparison with attachment is ordinal, so any
        // difference, including case or a directory part, yields InPlace.
        if (targetIndex.TryGetValue(fileName, out var inArchive))
        {
            // Exactly as recorded: nothing to do. Otherwise the file is there,
            // but the recorded value differs — offer to point at it.
            return fileName == attachment ? null : new FileIssue(table, id, name, attachment, FileState.InPlace, inArchive);
        }
        if (legacyIndex.TryGetValue(fileName, out var inLegacy))
            return new FileIssue(table, id, name, attachment, FileState.InLegacyArchive, inLegacy);
        // The recorded value is tried as a full path exactly as stored.
        if (attachment != null && SafeExists(attachment))
            return new FileIssue(table, id, name, attachment, FileState.FoundElsewhere, attachment);
        if (table != "POIs" && cacheIndex.TryGetValue(fileName, out var inCache))
            return new FileIssue(table, id, name, attachment, FileState.FoundElsewhere, inCache);
        if (!string.IsNullOrEmpty(guid))
        {
            // Fall back to a legacy file whose name contains the GUID.
            var byGuid = legacyIndex.FirstOrDefault(kv => kv.Key.Contains(guid, StringComparison.OrdinalIgnoreCase));
            if (byGuid.Value != null) foundByGuid = byGuid.Value;
        }
        if (foundByGuid != null)
            return new FileIssue(table, id, name, attachment, FileState.FoundElsewhere, foundByGuid);
        return new FileIssue(table, id, name, attachment, FileState.Missing, null);
    }

    /// <summary>
    /// Maps each top-level file name, ignoring case, to its full path; subfolders are not searched.
    /// A missing folder gives an empty map, and entries added before a failure are kept.
    /// </summary>
    internal static Dictionary<string, string> Index(string folder)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(folder)) return index;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
                index[Path.GetFileName(file)] = file;
        }
        catch (Exception) { /* no access etc. – stays empty */ }
        return index;
    }

    /// Reduces an attachment value to its plain file name.
    internal static string? SafeFileName(string? value) => PortablePath.FileName(value);

    /// <summary>
    /// Any exception from the existence check counts as the file not existing.
    /// </summary>
    private static bool SafeExists(string path)
    {
        try { return File.Exists(path); } catch { return false; }
    }
}

/// <summary>
/// Plain data holder whose three string properties default to empty.
/// </summary>
public sealed class ExternalFile
{
    public string Kind { get; set; } = "";
    public string Original { get; set; } = "";
    public string Entry { get; set; } = "";
}

/// <summary>
/// Plain settable data holder; Format defaults to 1, and the count dictionary and external list
/// start empty rather than null.
/// </summary>
public sealed class BackupManifest
{
    public int Format { get; set; } = 1;
    public DateTime Created { get; set; }
    public string Machine { get; set; } = "";
    public string User { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Tool { get; set; } = "";
    public string DataFolder { get; set; } = "";
    public BackupParts Parts { get; set; }
    public string? Td7Mdf { get; set; }
    public bool HasTd8Database { get; set; }
    public int Files { get; set; }
    public long Bytes { get; set; }
    public Dictionary<string, long> Td7Counts { get; set; } = new();
    public List<ExternalFile> External { get; set; } = new();
}
