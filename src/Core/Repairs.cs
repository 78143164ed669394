/*
 * Carries out the repair chosen by the caller on the TD data folder and the TD-8 SQLite database,
 * and returns a message for display. Run sends each RepairKind to one helper. Before a helper
 * changes or removes database files, it copies or moves them into a fresh folder from
 * NewBackupFolder. SetAside moves a database and its -wal and -shm files out of the way. Remigrate
 * rebuilds the active database from the legacy mdf in a side copy, which replaces the active file
 * only after the row counts match. RelinkFiles copies attachment files into their table folders
 * and rewrites the Attachment column.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace TDDiagnostics.Core;

/// <summary>
/// Die Reparaturen an lokalen Dateien und der TD-8-Datenbank. Geänderte Dateien werden zuerst gesichert.
/// </summary>
public sealed class Repairs
{
    private readonly TdPaths paths;
    /// <summary>
    /// Opens a connection to the legacy mdf from its path; Remigrate disposes the connection it
    /// gets.
    /// </summary>
    private readonly Func<string, DbConnection> openLegacy;

    public Repairs(TdPaths paths, Func<string, DbConnection>? openLegacy = null)
    {
        this.paths = paths;
        // With no factory given, LocalDb.Open is used. Any other factory may return any
        // DbConnection, which is why CountSource and CopyTable quote names per provider.
        this.openLegacy = openLegacy ?? (mdf => LocalDb.Open(mdf));
    }

    /// <summary>
    /// Führt die Reparatur aus und meldet das Ergebnis.
    /// </summary>
    public string Run(RepairKind kind, AnalysisResult analysis)
    {
        // Only RestartLocalDb may run while Analyzer.IsTdRunning returns true; every other kind
        // throws here before touching a file.
        if (kind != RepairKind.RestartLocalDb && Analyzer.IsTdRunning())
        {
            throw new InvalidOperationException(L.T("E.TdRunning"));
        }

        // RemigrateFromLocalDb throws when the analysis has no legacy mdf, and an undefined enum
        // value throws ArgumentOutOfRangeException.
        return kind switch
        {
            // Übrig gebliebene Übernahme-Datenbank mit allen Begleitern wegräumen.
            RepairKind.RemoveMigrationLeftovers => SetAside(paths.MigrationTempDatabase),
            // Leere, unfertige Datenbank: der nächste TD-8-Start legt sie neu an.
            RepairKind.RemoveUninitializedDatabase =>
                SetAside(paths.SqliteDatabase) + "\n" + L.T("R.Td8WillOffer"),
            RepairKind.RestartLocalDb => LocalDb.Restart(),
            RepairKind.RemigrateFromLocalDb =>
                Remigrate(analysis.LegacyMdf ?? throw new InvalidOperationException(L.T("F.NoTd7.Title"))),
            RepairKind.RelinkFiles => RelinkFiles(analysis.FileIssues),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>Neuer, noch nicht vorhandener Sicherungsordner mit Zeitstempel.</summary>
    public string NewBackupFolder()
    {
        // The stamp has one-second resolution, so two calls in the same second produce the same
        // name; the loop below resolves that.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string folder = Path.Combine(paths.BackupRoot, stamp);
        // If folders stamp and stamp-2 already exist, the loop checks stamp-2, then stamp-3, and
        // stops at the first name that does not exist.
        for (int n = 2; Directory.Exists(folder); n++)
        {
            folder = Path.Combine(paths.BackupRoot, $"{stamp}-{n}");
        }

        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void CopyDatabase(string database, string folder)
    {
        // Copies rather than moves, so the active database stays in place. Only files that exist
        // are taken, and a name already in the folder would make File.Copy throw.
        foreach (string file in TdPaths.WithCompanions(database).Where(File.Exists))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: false);
        }
    }

    /// <summary>
    /// Legt eine vorhandene SQLite-Datenbank mit ihren Begleitern beiseite: in den Sicherungsordner.
    /// </summary>
    private string SetAside(string database)
    {
        // The folder is created even when none of the three files exists; moved then stays 0 and
        // the message reports zero files.
        string folder = NewBackupFolder();
        int moved = 0;
        foreach (string file in TdPaths.WithCompanions(database).Where(File.Exists))
        {
            File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
            moved++;
        }

        return L.T("R.SetAside", moved, folder);
    }

    /// <summary>
    /// Baut die TD-8-Datenbank aus der älteren mdf neu auf, sofern sie schon initialisiert ist.
    /// Übernommen werden die Spalten, die es auch in der TD-8-Tabelle gibt. Gebaut wird in einer
    /// Kopie, die erst nach geprüften Zeilenzahlen die aktive Datei ersetzt.
    /// </summary>
    internal string Remigrate(string mdf)
    {
        // There is nothing to rebuild into until TD 8 has created its database file.
        if (!File.Exists(paths.SqliteDatabase))
        {
            return L.T("R.NoTd8Yet");
        }

        bool initialized;
        using (SqliteConnection target = TdSqlite.Open(paths.SqliteDatabase, readOnly: false))
        {
            initialized = TdSqlite.IsInitialized(target);
            if (initialized)
            {
                using SqliteCommand checkpoint = target.CreateCommand();
                // The TRUNCATE checkpoint writes all WAL content into the main file and empties
                // the WAL, so the later File.Copy of the main file alone carries every committed
                // row.
                checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                checkpoint.ExecuteNonQuery();
            }
        }

        // An uninitialized file has no TD-8 tables to fill, so it is set aside exactly as
        // RemoveUninitializedDatabase does.
        if (!initialized)
        {
            return SetAside(paths.SqliteDatabase) + "\n" + L.T("R.Td8WillOffer");
        }

        string folder = NewBackupFolder();
        // Saves the database, -wal and -shm before anything is replaced; the final message names
        // this folder.
        CopyDatabase(paths.SqliteDatabase, folder);

        // Neu gebaut wird in einer Kopie neben der aktiven Datei; ausgetauscht wird erst am Ende.
        string rebuilding = paths.SqliteDatabase + ".tdd-neu";
        // Removes a side copy left by an aborted earlier run, because File.Copy below does not
        // overwrite.
        foreach (string leftover in TdPaths.WithCompanions(rebuilding).Where(File.Exists))
        {
            File.Delete(leftover);
        }

        File.Copy(paths.SqliteDatabase, rebuilding);

        var copied = new Dictionary<string, long>();
        try
        {
            using (DbConnection source = openLegacy(mdf))
            using (SqliteConnection target = TdSqlite.Open(rebuilding, readOnly: false))
            {
                // With the rollback journal on the copy, committed data ends up in the one file
                // that is moved into place later.
                Execute(target, "PRAGMA journal_mode=DELETE");
                // With foreign-key enforcement off, tables can be emptied and refilled in any
                // order without constraint errors.
                Execute(target, "PRAGMA foreign_keys=OFF");
                using (SqliteTransaction transaction = target.BeginTransaction())
                {
                    // Reverse order empties the record tables before the reference tables they
                    // point to.
                    foreach (string table in TdPaths.AllTables.Reverse())
                    {
                        Execute(target, $"DELETE FROM \"{table}\"", transaction);
                    }

                    foreach (string table in TdPaths.AllTables)
                    {
                        copied[table] = CopyTable(source, target, transaction, table);
                    }

                    // Die Zeilenzahlen von Quelle und Ziel müssen übereinstimmen.
                    foreach (string table in TdPaths.AllTables)
                    {
                        // A mismatch throws before Commit. Disposing the transaction then rolls
                        // back, the catch deletes the side copy, and the active database stays
                        // untouched.
                        long expected = CountSource(source, table);
                        long actual = TdSqlite.Scalar(target, $"SELECT COUNT(*) FROM \"{table}\"", transaction);
                        if (expected != actual)
                        {
                            throw new InvalidOperationException(L.T("R.CountMismatch", table, expected, actual));
                        }
                    }

                    transaction.Commit();
                }
            }

            // Releases pooled SQLite handles before the files are deleted and moved.
            SqliteConnection.ClearAllPools();
            // Die Begleiter der alten Datei entfernen, dann die neue an ihre Stelle setzen.
            foreach (string companion in TdPaths.WithCompanions(paths.SqliteDatabase).Skip(1).Where(File.Exists))
            {
                File.Delete(companion);
            }

            File.Move(rebuilding, paths.SqliteDatabase, overwrite: true);
        }
        catch
        {
            // Releases handles on the side copy so its files can be deleted, then rethrows the
            // original exception.
            SqliteConnection.ClearAllPools();
            foreach (string leftover in TdPaths.WithCompanions(rebuilding).Where(File.Exists))
            {
                File.Delete(leftover);
            }

            throw;
        }

        // One line per table in AllTables order. N0 adds group separators of the current culture,
        // so 12345 rows show as 12,345 under en-US.
        return L.T("R.Remigrated") + "\n" +
               string.Join("\n", copied.Select(kv => $"{kv.Key}: {kv.Value:N0}")) + "\n" +
               L.T("R.PreviousIn", folder);
    }

    internal static long CountSource(DbConnection source, string table)
    {
        using DbCommand command = source.CreateCommand();
        // Convert.ToInt64 accepts whichever integer type the provider returns for COUNT(*).
        command.CommandText = "SELECT COUNT(*) FROM " + Quote(source, table);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    private static string Quote(DbConnection connection, string name)
    {
        // Square brackets for any provider other than SQLite, double quotes for SQLite.
        if (connection is not SqliteConnection)
        {
            return "[" + name + "]";
        }

        return "\"" + name + "\"";
    }

    /// <summary>
    /// Returns the number of rows inserted, which is reported for the table.
    /// </summary>
    internal static long CopyTable(DbConnection source, SqliteConnection target, SqliteTransaction transaction, string table)
    {
        // The set from ReadColumns ignores case, so source column "id" matches target column "Id";
        // source columns missing from the target are dropped.
        HashSet<string> targetColumns = TdSqlite.ReadColumns(target, table, transaction);
        using DbCommand select = source.CreateCommand();
        select.CommandText = "SELECT * FROM " + Quote(source, table);
        using DbDataReader reader = select.ExecuteReader();

        // Nur die Spalten, die es auch in der Zieltabelle gibt.
        List<(int Ordinal, string Name)> columns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => (Ordinal: i, Name: reader.GetName(i)))
            .Where(c => targetColumns.Contains(c.Name))
            .ToList();

        using SqliteCommand insert = target.CreateCommand();
        insert.Transaction = transaction;
        // Source columns Id, Name and Extra against target columns Id and Name give INSERT INTO
        // "T" ("Id", "Name") VALUES (@p0, @p1). The parameter index follows the position in
        // columns, not the source ordinal.
        insert.CommandText =
            $"INSERT INTO \"{table}\" ({string.Join(", ", columns.Select(c => "\"" + c.Name + "\""))}) " +
            $"VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
        // The parameters are created once; each row only overwrites their values.
        List<SqliteParameter> parameters = columns
            .Select((_, i) => insert.Parameters.Add(new SqliteParameter("@p" + i, (object?)null)))
            .ToList();

        long copied = 0;
        while (reader.Read())
        {
            for (int k = 0; k < columns.Count; k++)
            {
                // NULL is passed on as DBNull.Value, so SQLite stores NULL.
                object value = reader.IsDBNull(columns[k].Ordinal) ? DBNull.Value : reader.GetValue(columns[k].Ordinal);
                // GUIDs werden als Text abgelegt.
                parameters[k].Value = value is Guid guid ? guid.ToString() : value;
            }

            // Every insert runs in the caller's transaction, so no row is visible unless Remigrate
            // commits.
            insert.ExecuteNonQuery();
            copied++;
        }

        return copied;
    }

    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Kopiert die auffindbaren Datendateien in den TD-8-Ordner ihrer Tabelle und trägt abweichende
    /// Dateinamen in der Datenbank nach. Vor der Datenbankänderung wird die Datenbank gesichert.
    /// </summary>
    internal string RelinkFiles(IEnumerable<FileIssue> issues)
    {
        // Missing files and issues without a source path are dropped. If nothing remains, no
        // backup folder is created and the database is not opened.
        List<FileIssue> findable = issues
            .Where(i => i.State != FileState.Missing && i.SourcePath is not null)
            .ToList();
        if (findable.Count == 0)
        {
            return L.T("R.NothingToRelink");
        }

        string folder = NewBackupFolder();
        // Backs up the database before the Attachment updates below.
        CopyDatabase(paths.SqliteDatabase, folder);

        var rewires = new List<(string Table, long Id, string Attachment)>();
        int copied = 0;
        var failures = new List<string>();
        foreach (FileIssue issue in findable)
        {
            try
            {
                string destinationFolder = paths.FolderOf(issue.Table);
                Directory.CreateDirectory(destinationFolder);
                string source = issue.SourcePath!;
                string fileName = Path.GetFileName(source);
                string destination = Path.Combine(destinationFolder, fileName);
                // File length is the only content check used here; files of equal size are treated
                // as the same file.
                long sourceLength = new FileInfo(source).Length;

                // When the source already is the destination (full paths compared ignoring case),
                // nothing is copied and only the stored name is checked.
                if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination),
                    StringComparison.OrdinalIgnoreCase))
                {
                    // A track.gpx for Id 42 that differs in size from an existing track.gpx is
                    // stored as track-42.gpx.
                    if (File.Exists(destination) && new FileInfo(destination).Length != sourceLength)
                    {
                        // Anderer Inhalt gleichen Namens: nicht überschreiben.
                        fileName = $"{Path.GetFileNameWithoutExtension(fileName)}-{issue.Id}{Path.GetExtension(fileName)}";
                        destination = Path.Combine(destinationFolder, fileName);
                    }

                    // An existing file of equal size is reused, so copied counts only files
                    // actually copied.
                    if (!File.Exists(destination))
                    {
                        File.Copy(source, destination);
                        copied++;
                    }

                    // Das Ziel muss so groß sein wie die Quelle.
                    if (new FileInfo(destination).Length != sourceLength)
                    {
                        // This also throws when the renamed name already exists with a different
                        // size; the issue is then listed among the failures.
                        throw new IOException(L.T("R.CopyIncomplete", destination));
                    }
                }

                // The comparison is ordinal, so a difference in case alone also leads to an
                // update.
                if (!string.Equals(issue.Attachment, fileName, StringComparison.Ordinal))
                {
                    rewires.Add((issue.Table, issue.Id, fileName));
                }
            }
            catch (Exception ex)
            {
                // A failing issue does not stop the others; it gets no database update.
                failures.Add($"{issue.Table} #{issue.Id}: {ex.Message}");
            }
        }

        // All updates share one transaction, so either every recorded name change is saved or none
        // is. An empty list commits an empty transaction.
        using (SqliteConnection target = TdSqlite.Open(paths.SqliteDatabase, readOnly: false))
        using (SqliteTransaction transaction = target.BeginTransaction())
        {
            foreach ((string table, long id, string attachment) in rewires)
            {
                using SqliteCommand command = target.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"UPDATE \"{table}\" SET \"Attachment\" = @value WHERE \"Id\" = @id";
                command.Parameters.AddWithValue("@value", attachment);
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        // Reports copied files, the target root, the number of updated rows and the backup folder,
        // followed by the collected failures if any.
        string message = L.T("R.Relinked", copied, paths.DatabaseFilesRoot, rewires.Count) + "\n" +
               L.T("R.DbBackup", folder);
        if (failures.Count > 0)
        {
            message += "\n" + L.T("R.Errors") + "\n" + string.Join("\n", failures);
        }

        return message;
    }
}
