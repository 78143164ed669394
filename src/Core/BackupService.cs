/*
 * Packs TD's data into a single zip and unpacks it again. Create writes entries under fixed
 * prefixes (Portable/, TD7/, Documents/, External/<kind>/, WindowsSettings/) into a ".part" file,
 * adds a manifest.json describing what was packed, and renames the file only after the archive is
 * closed. The TD 7 LocalDB database can be copied raw, or converted into an SQLite file whose
 * attachment paths are shortened to file names, with the outside files carried along under
 * External/. Restore reads the manifest and narrows the request to what this machine can take. It
 * makes a safety backup through Create when something would be overwritten, then extracts each
 * part through a temporary file, confined to its root folder.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace TDDiagnostics.Core;

/// <summary>
/// Sichert und stellt wieder her, was TD ausmacht (TD-7-Datenbank, Datenordner, Windows-Einstellungen).
/// </summary>
public sealed class BackupService(
    TdPaths paths,
    bool controlLocalDb = true,
    Func<string, DbConnection>? openLegacy = null)
{
    /// <summary>
    /// Defaults to opening the .mdf through LocalDb; a caller can pass another factory, and the
    /// portable conversion then reads through that connection instead.
    /// </summary>
    private readonly Func<string, DbConnection> openLegacy = openLegacy ?? (mdf => LocalDb.Open(mdf));

    // ---------------------------------------------------------------
    // Feststellen, was tragbar ist
    // ---------------------------------------------------------------

    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>Die TD-7-Datenbankdatei, sofern eine gefunden wird.</summary>
    public string? FindTd7Mdf()
    {
        // Only when this class controls LocalDB do non-Windows machines report no TD 7 database;
        // with controlLocalDb false, the candidate search runs on any platform.
        if (!IsWindows && controlLocalDb)
            return null;   // auf dem Mac kein LocalDB
        // Takes the first candidate in the order LocalDb returns them, or null when there is none.
        return LocalDb.FindLegacyMdfCandidates(paths).FirstOrDefault();
    }

    /// <summary>
    /// Documents and LargeData depend only on the data folder existing, and both TD 7 parts on
    /// FindTd7Mdf. WindowsSettings depends only on the platform, not on any user.config actually
    /// being present.
    /// </summary>
    public BackupParts Available()
    {
        var parts = BackupParts.None;
        if (Directory.Exists(paths.DataFolder))
            parts |= BackupParts.Documents | BackupParts.LargeData;
        if (FindTd7Mdf() is not null)
            parts |= BackupParts.Td7Database | BackupParts.Td7Portable;
        if (IsWindows)
            parts |= BackupParts.WindowsSettings;
        return parts;
    }

    /// <summary>
    /// Pattern example for machine PC1: TD-Sicherung-PC1-yyyyMMdd-HHmmss.zip, which becomes
    /// TD-Sicherung-TD7-PC1-… when either TD 7 part is included.
    /// </summary>
    public static string DefaultFileName(BackupParts parts)
    {
        var td = parts.HasFlag(BackupParts.Td7Database) || parts.HasFlag(BackupParts.Td7Portable);
        return $"TD-Sicherung-{(td ? "TD7-" : "")}{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
    }

    // ---------------------------------------------------------------
    // Erzeugen
    // ---------------------------------------------------------------

    public BackupManifest Create(string zipPath, BackupParts parts, Action<string>? progress = null)
    {
        // Create stops with an error while TD is running; Restore makes the same check, including
        // when it calls Create for its safety backup.
        if (Analyzer.IsTdRunning())
            throw new InvalidOperationException(L.T("E.TdRunning"));

        // The manifest's Parts starts empty and gains each flag only after that part has been
        // written, so it records what the archive holds, not what was asked for. Files and Bytes
        // are summed up by AddFile.
        var manifest = new BackupManifest
        {
            Created = DateTime.Now,
            Machine = Environment.MachineName,
            User = Environment.UserName,
            Platform = RuntimeInformation.OSDescription,
            Tool = "TD-Diagnostics " + typeof(BackupService).Assembly.GetName().Version,
            DataFolder = paths.DataFolder,
        };

        // Everything is written to zipPath + ".part" and renamed at the end, so an interrupted run
        // never leaves a half-written archive under the final name. A leftover from an earlier
        // failed run is removed first.
        var partial = zipPath + ".part";
        // Temporary SQLite file for the portable conversion, unique per run and removed in the
        // finally block.
        var portableFile = Path.Combine(Path.GetTempPath(), $"tdd-portable-{Guid.NewGuid():N}.db");
        DeleteQuietly(partial);

        try
        {
            // CompressionLevel.Optimal auf bereits komprimierten Fotos bringt praktisch nichts – aber
            // macht die Sicherung langsam. Daher wird nach Dateityp entschieden.
            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                // Entry names already used under External/, keyed as kind/name. The set is shared
                // by the TD 7 conversion and the TD 8 external helpers, so every external entry in
                // one archive gets a distinct name.
                var externalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // --- TD 7 -------------------------------------------------

                if (parts.HasFlag(BackupParts.Td7Database) || parts.HasFlag(BackupParts.Td7Portable))
                {
                    // Requesting either TD 7 part without a findable .mdf aborts the whole backup
                    // before anything TD 7-related is packed.
                    var mdf = FindTd7Mdf() ?? throw new InvalidOperationException(L.T("F.NoTd7.Title"));
                    manifest.Td7Mdf = mdf;

                    if (parts.HasFlag(BackupParts.Td7Portable))
                    {
                        progress?.Invoke(L.T("P.Convert"));
                        // Runs before ReleaseLocalDb further down, which stops the LocalDB
                        // instance. The conversion may already add External/ entries to the zip.
                        BuildPortableDatabase(mdf, portableFile, manifest, zip, externalNames);
                        // Packed only after BuildPortableDatabase has disposed its connection and
                        // cleared the pools.
                        AddFile(zip, portableFile, "Portable/TrackOfTheDay.db", manifest);
                        manifest.Parts |= BackupParts.Td7Portable;
                    }

                    if (parts.HasFlag(BackupParts.Td7Database))
                    {
                        progress?.Invoke(L.T("P.BackupTd7"));
                        // Stops LocalDB so that the .mdf and its log are copied while no instance
                        // has them attached.
                        ReleaseLocalDb();
                        AddFile(zip, mdf, "TD7/" + Path.GetFileName(mdf), manifest);
                        // The log is found by the name_log.ldf convention, for example TD.mdf →
                        // TD_log.ldf, and is packed only if it exists.
                        var ldf = LdfOf(mdf);
                        if (File.Exists(ldf))
                            AddFile(zip, ldf, "TD7/" + Path.GetFileName(ldf), manifest);
                        manifest.Parts |= BackupParts.Td7Database;
                    }
                }

                // --- TD 8 -------------------------------------------------

                if (parts.HasFlag(BackupParts.Documents) && Directory.Exists(paths.DataFolder))
                {
                    progress?.Invoke(L.T("P.BackupDocs"));
                    // Folds the SQLite write-ahead log into the main file first, so the .db entry
                    // carries the current data.
                    Checkpoint(paths.SqliteDatabase);
                    manifest.HasTd8Database = File.Exists(paths.SqliteDatabase);

                    var added = 0;
                    // With LargeData unset, the folders named in LargeFolders are left out.
                    foreach (var file in EnumerateDocuments(parts.HasFlag(BackupParts.LargeData)))
                    {
                        // Entry names always use forward slashes, whatever separator the platform
                        // uses.
                        var rel = Path.GetRelativePath(paths.DataFolder, file).Replace('\\', '/');
                        AddFile(zip, file, "Documents/" + rel, manifest);
                        // Reports progress every 200 files, i.e. at 200, 400, 600 and so on.
                        if (++added % 200 == 0)
                            progress?.Invoke(L.T("P.BackupDocsCount", added));
                    }

                    manifest.Parts |= BackupParts.Documents;
                    if (parts.HasFlag(BackupParts.LargeData))
                        manifest.Parts |= BackupParts.LargeData;

                    // Anhänge und Spuren-Dateien, die außerhalb des Ordners liegen.
                    progress?.Invoke(L.T("P.BackupExternal"));
                    // Attachments are handled before workspace files, so a track that is both is
                    // packed once, under its attachment kind.
                    AddExternalTd8Attachments(zip, manifest, externalNames);
                    AddExternalWorkspaceFiles(zip, manifest, externalNames);
                }

                // --- Windows ----------------------------------------------

                if (parts.HasFlag(BackupParts.WindowsSettings) && IsWindows)
                {
                    // Entry names keep the path below LocalApplicationData, so Restore can put
                    // each user.config back at the same relative place.
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    foreach (var config in FindUserConfigs())
                        AddFile(zip, config, "WindowsSettings/" + Path.GetRelativePath(localAppData, config).Replace('\\', '/'), manifest);
                    manifest.Parts |= BackupParts.WindowsSettings;
                }

                // The manifest is the last entry, written once all parts and counts are final.
                // ReadManifest looks for it under exactly this name.
                using (var stream = zip.CreateEntry("manifest.json").Open())
                    JsonSerializer.Serialize(stream, manifest, new JsonSerializerOptions { WriteIndented = true });
            }

            // The rename replaces an existing file of the same name.
            File.Move(partial, zipPath, true);
        }
        catch
        {
            // On any failure the partial archive is removed, and the exception is rethrown
            // unchanged.
            DeleteQuietly(partial);
            throw;
        }
        finally
        {
            // Windows hält die Datei sonst, bis die Verbindung aus dem Pool läuft.
            SqliteConnection.ClearAllPools();
            // The temporary portable file is removed on success and on failure alike; an error
            // while deleting it is ignored.
            DeleteQuietly(portableFile);
        }

        return manifest;
    }

    /// <summary>
    /// Alle Dateien aus TDs Datenordner – ohne die eigenen Sicherungen und unfertige Dateien.
    /// Große Ordner sind optional.
    /// </summary>
    private IEnumerable<string> EnumerateDocuments(bool includeLarge)
    {
        // Ohne diese Zeile würde jede Sicherung beim nächsten Mal die vorige mitnehmen.
        var excluded = new List<string> { Path.GetFullPath(paths.BackupRoot) };
        // Large folders are matched only directly below the data folder, by the names in
        // LargeFolders.
        if (!includeLarge)
            excluded.AddRange(LargeFolders.Select(f => Path.GetFullPath(Path.Combine(paths.DataFolder, f))));

        // Iterative depth-first walk with an explicit stack. Files are yielded lazily as each
        // folder is visited, so the zip is written while the walk goes on.
        var pending = new Stack<string>();
        pending.Push(paths.DataFolder);

        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            // Folders are compared as full paths, without a trailing separator and ignoring case.
            // An excluded folder is skipped along with everything below it, because its subfolders
            // are never pushed.
            if (excluded.Any(x => string.Equals(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                    x.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
                continue;

            string[] files, folders;
            try
            {
                // Both lists are read before any file is yielded, so a failure in either skips
                // that whole folder.
                files = Directory.GetFiles(folder);
                folders = Directory.GetDirectories(folder);
            }
            catch (Exception)
            {
                continue;   // ein gesperrter Unterordner bricht nicht die ganze Sicherung
            }

            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                // Übernahme-Dateien, TDDs eigene Zwischendateien und unfertige Teile überspringen.
                if (name.EndsWith(".uebernahme", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".tdd-neu", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".tdd-restore", StringComparison.OrdinalIgnoreCase))
                    continue;
                yield return file;
            }

            foreach (var sub in folders)
                pending.Push(sub);
        }
    }

    // ---------------------------------------------------------------
    // TD 7 → tragbare Datei
    // ---------------------------------------------------------------

    private void BuildPortableDatabase(string mdf, string target, BackupManifest manifest,
        ZipArchive zip, HashSet<string> externalNames)
    {
        // Creates the SQLite file, applies TdSchema's DDL, then copies every table from the legacy
        // connection inside one transaction. Nothing is committed unless every row count matches
        // and all attachments have been normalized.
        using (var portable = TdSqlite.Create(target))
        {
            using (var command = portable.CreateCommand())
            {
                command.CommandText = TdSchema.SchemaDdl;
                command.ExecuteNonQuery();
            }

            using var legacy = openLegacy(mdf);
            using var work = portable.BeginTransaction();

            // Each table is checked by row count. For example, 1250 source rows against 1249
            // copied rows throws with the table name and both numbers, and the uncommitted
            // transaction is rolled back when it is disposed.
            foreach (var table in TdPaths.AllTables)
            {
                Repairs.CopyTable(legacy, portable, work, table);

                var source = Repairs.CountSource(legacy, table);
                var copied = TdSqlite.Scalar(portable, $"SELECT COUNT(*) FROM \"{table}\"", work);
                if (source != copied)
                    throw new InvalidOperationException(L.T("R.CountMismatch", table, source, copied));
                // Stored in the manifest; Restore later lists these counts for the record tables.
                manifest.Td7Counts[table] = copied;
            }

            // Attachments are normalized after all tables are copied, inside the same transaction.
            foreach (var table in TdPaths.RecordTables)
                NormalizeAttachments(portable, work, table, zip, manifest, externalNames);

            work.Commit();
        }

        // Releases pooled handles so the file can be packed into the zip and deleted afterwards.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Liegt ein Anhang außerhalb des TD-Ordners, wird seine Datei mitgenommen und der Eintrag auf
    /// den reinen Dateinamen gekürzt. Liegt der Anhang schon im Ordner, reicht der Dateiname.
    /// </summary>
    private void NormalizeAttachments(SqliteConnection connection, SqliteTransaction transaction, string table,
        ZipArchive zip, BackupManifest manifest, HashSet<string> externalNames)
    {
        // All rows are read into memory first, so the update command never runs while a reader on
        // the same connection is still open.
        var rows = new List<(long Id, string Attachment)>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = $"SELECT \"Id\", \"Attachment\" FROM \"{table}\" WHERE \"Attachment\" IS NOT NULL AND \"Attachment\" <> ''";
            using var reader = read.ExecuteReader();
            while (reader.Read())
                rows.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // One update command with two reused parameters serves every row that changes.
        update.CommandText = $"UPDATE \"{table}\" SET \"Attachment\" = @value WHERE \"Id\" = @id";
        var value = update.Parameters.Add("@value", SqliteType.Text);
        var id = update.Parameters.Add("@id", SqliteType.Integer);

        foreach (var (rowId, raw) in rows)
        {
            // Rows from whose value no file name can be taken are left untouched.
            var filename = PortablePath.FileName(raw);
            if (filename is null)
                continue;

            // Only absolute paths outside the data folder that exist on this machine are packed.
            // AddExternal may return a changed name when the plain one is taken, and that returned
            // name is what gets stored.
            if (PortablePath.IsRooted(raw) && !IsUnderDataFolder(raw) && File.Exists(raw))
                filename = AddExternal(zip, manifest, externalNames, table, raw, filename, rowId);

            // Immer den reinen Dateinamen schreiben.
            if (!string.Equals(filename, raw, StringComparison.Ordinal))
            {
                // Example: a value C:\Photos\a.jpg is rewritten to a.jpg, while a value that
                // already is a.jpg causes no update. The comparison is ordinal.
                value.Value = filename;
                id.Value = rowId;
                update.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Anhänge aus der TD-8-Datenbank, die außerhalb des Datenordners liegen, kommen mit.</summary>
    private void AddExternalTd8Attachments(ZipArchive zip, BackupManifest manifest, HashSet<string> externalNames)
    {
        // Without a TD 8 database there are no attachments to look at.
        if (!File.Exists(paths.SqliteDatabase))
            return;

        try
        {
            // Opened read-only, and only existing tables are queried. The files are packed, but
            // the rows keep their absolute paths, because this database is not changed.
            using var connection = TdSqlite.Open(paths.SqliteDatabase, readOnly: true);
            foreach (var table in TdPaths.RecordTables.Where(t => TdSqlite.TableExists(connection, t)))
            {
                using var read = connection.CreateCommand();
                read.CommandText = $"SELECT \"Id\", \"Attachment\" FROM \"{table}\" WHERE \"Attachment\" IS NOT NULL";
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    var raw = reader.GetString(1);
                    // Same filter as in NormalizeAttachments: rooted, outside the data folder, and
                    // existing.
                    if (PortablePath.IsRooted(raw) && !IsUnderDataFolder(raw) && File.Exists(raw))
                        AddExternal(zip, manifest, externalNames, table, raw, PortablePath.FileName(raw)!, reader.GetInt64(0));
                }
            }
        }
        catch (SqliteException)
        {
            // Keine lesbare TD-8-Datenbank – dann ohne ihre Anhänge.
        }

        // Runs on both paths, after success and after a caught SqliteException.
        SqliteConnection.ClearAllPools();
    }

    private void AddExternalWorkspaceFiles(ZipArchive zip, BackupManifest manifest, HashSet<string> externalNames)
    {
        // Die Spuren, die TD zuletzt offen hatte: liegen sie außerhalb des Daten-Ordners, kommt jede mit.
        foreach (var filename in Workspace.ReadFilenames(Workspace.FileOf(paths)))
        {
            // Entries inside the data folder are already part of Documents; entries whose file no
            // longer exists are skipped.
            if (IsUnderDataFolder(filename) || !File.Exists(filename))
                continue;
            // Schon als Anhang mitgenommen (ein Eintrag pro Datei) – nichts doppelt einpacken.
            if (manifest.External.Any(e => e.Original == filename))
                continue;
            // The kind "Workspace" puts these files under External/Workspace/. Restore uses it to
            // route them to the cache folder and to rewrite the workspace file.
            AddExternal(zip, manifest, externalNames, "Workspace", filename, Path.GetFileName(filename), 0);
        }
    }

    /// <summary>
    /// Packs one outside file once per pair of original path and kind. It returns the file name the
    /// file is stored under, which NormalizeAttachments writes back into the row.
    /// </summary>
    private string AddExternal(ZipArchive zip, BackupManifest manifest, HashSet<string> externalNames,
                               string kind, string original, string name, long id)
    {
        // Derselbe Anhang kann mehrfach vorkommen.
        var existing = manifest.External.FirstOrDefault(e => e.Original == original && e.Kind == kind);
        // A repeat returns the name chosen the first time, taken from the stored entry path,
        // without packing the file again.
        if (existing is not null)
            return PortablePath.FileName(existing.Entry)!;

        var filename = name;
        // The set tracks names per kind, so two different files both named "a.jpg" under the same
        // kind become "a.jpg" and "a-42.jpg", using the row id of the second; Workspace files all
        // pass id 0, so a third "a.jpg" with the same id becomes "a-0-2.jpg".
        if (!externalNames.Add(kind + "/" + filename))
        {
            filename = $"{Path.GetFileNameWithoutExtension(name)}-{id}{Path.GetExtension(name)}";
            for (var n = 2; !externalNames.Add(kind + "/" + filename); n++)
                filename = $"{Path.GetFileNameWithoutExtension(name)}-{id}-{n}{Path.GetExtension(name)}";
        }
        // Entry path of the form External/<kind>/<name>; for attachments the kind is the table
        // name.
        var entry = "External/" + kind + "/" + filename;

        AddFile(zip, original, entry, manifest);
        // Recorded in the manifest so that Restore can find the entry and knows the original path.
        manifest.External.Add(new ExternalFile { Kind = kind, Original = original, Entry = entry });
        return filename;
    }

    private bool IsUnderDataFolder(string path)
    {
        try
        {
            // The trailing separator keeps a sibling folder such as Data2 from matching a data
            // folder named Data.
            var folder = Path.GetFullPath(paths.DataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A path that GetFullPath rejects counts as outside the data folder.
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Zip-Helfer
    // ---------------------------------------------------------------

    /// <summary>
    /// Datei einpacken. Geöffnet mit FileShare.ReadWrite|Delete: läuft TD noch kurz oder hat ein
    /// Editor eine Datei geöffnet, soll die Sicherung nicht an einer Sperre hängen bleiben.
    /// </summary>
    private static void AddFile(ZipArchive zip, string file, string entryName, BackupManifest manifest)
    {
        using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        // Bilder, Videos und PMTiles lassen sich nicht mehr zusammenpacken – Optimal kostet nur Zeit.
        var level = Precompressed.Contains(Path.GetExtension(file))
            ? CompressionLevel.NoCompression
            : CompressionLevel.Optimal;

        var entry = zip.CreateEntry(entryName, level);
        var when = File.GetLastWriteTime(file);
        // Zip timestamps cannot go below 1980, so older modification times are raised to the first
        // day of that year.
        entry.LastWriteTime = when.Year < 1980 ? new DateTime(1980, 1, 1) : when;

        using var target = entry.Open();
        source.CopyTo(target);

        // Counts every packed file, not the manifest itself. Bytes adds the source length, not the
        // compressed size.
        manifest.Files++;
        manifest.Bytes += source.Length;
    }

    private static void Checkpoint(string database)
    {
        if (!File.Exists(database))
            return;

        try
        {
            using var connection = TdSqlite.Open(database, readOnly: false);
            using var command = connection.CreateCommand();
            // TRUNCATE writes the WAL back into the database and leaves the WAL file empty.
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            command.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // Dann kommt die WAL-Datei mit.
        }

        SqliteConnection.ClearAllPools();
    }

    private void ReleaseLocalDb()
    {
        // Does nothing when LocalDB control is off or the platform is not Windows; AddFile then
        // opens the files with shared access.
        if (!controlLocalDb || !IsWindows)
            return;

        // Pooled SQL client connections are cleared before the instance is stopped with
        // sqllocaldb, -k forcing the stop.
        SqlConnection.ClearAllPools();
        LocalDb.RunSqlLocalDb($"stop {LocalDb.InstanceName} -k");
    }

    private static string LdfOf(string mdf) =>
        Path.Combine(Path.GetDirectoryName(mdf)!, Path.GetFileNameWithoutExtension(mdf) + "_log.ldf");

    private static IEnumerable<string> FindUserConfigs()
    {
        var found = new List<string>();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        try
        {
            // Looks one level below LocalApplicationData for folders named TrackOfTheDay*, then
            // searches them recursively for user.config. Folders that cannot be read are skipped
            // silently, and an empty list results when nothing is found.
            foreach (var vendor in Directory.EnumerateDirectories(localAppData))
            {
                try
                {
                    foreach (var app in Directory.EnumerateDirectories(vendor, "TrackOfTheDay*"))
                        found.AddRange(Directory.EnumerateFiles(app, "user.config", SearchOption.AllDirectories));
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return found;
    }

    // ---------------------------------------------------------------
    // Wiederherstellen
    // ---------------------------------------------------------------

    public static BackupManifest ReadManifest(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A missing manifest entry and a manifest that deserializes to null give the same error.
        using var stream = (zip.GetEntry("manifest.json") ?? throw new InvalidDataException(L.T("E.NoBackup"))).Open();
        return JsonSerializer.Deserialize<BackupManifest>(stream) ?? throw new InvalidDataException(L.T("E.NoBackup"));
    }

    /// <summary>Welche Teile der Sicherung dieser Rechner überhaupt einspielen kann.</summary>
    public static BackupParts Restorable(BackupManifest manifest)
    {
        // Documents and the portable database can be restored on any platform; the raw TD 7 files
        // and the Windows settings only on Windows. For example, a manifest with Documents,
        // Td7Database and WindowsSettings yields only Documents on a Mac.
        var parts = manifest.Parts & (BackupParts.Documents | BackupParts.Td7Portable);
        if (IsWindows)
            parts |= manifest.Parts & (BackupParts.Td7Database | BackupParts.WindowsSettings);
        return parts;
    }

    /// <summary>
    /// Spielt die Sicherung ein. Vorher wird – nur wenn dabei etwas überschrieben wird – automatisch
    /// eine Sicherung des bisherigen Zustands angelegt. Gibt die Hinweise für die Anzeige zurück.
    /// </summary>
    public string Restore(string zipPath, BackupParts parts, Action<string>? progress = null)
    {
        if (Analyzer.IsTdRunning())
            throw new InvalidOperationException(L.T("E.TdRunning"));

        // The request is cut down to what the archive holds and this machine supports. If nothing
        // remains, the method stops before touching any file.
        var manifest = ReadManifest(zipPath);
        parts &= Restorable(manifest);
        if (parts == BackupParts.None)
            throw new InvalidOperationException(L.T("E.NothingToRestore"));

        var notes = new List<string>();

        // Was überschrieben wird.
        var overwritten = BackupParts.None;
        // A portable restore replaces the TD 8 database, so it also counts as overwriting
        // Documents.
        if (Directory.Exists(paths.DataFolder) && (parts & (BackupParts.Documents | BackupParts.Td7Portable)) != 0)
            overwritten |= BackupParts.Documents;
        if (parts.HasFlag(BackupParts.Td7Database) && FindTd7Mdf() is not null)
            overwritten |= BackupParts.Td7Database;
        if (parts.HasFlag(BackupParts.WindowsSettings))
            overwritten |= BackupParts.WindowsSettings;

        // The safety backup is a full Create run. It goes into BackupRoot, which
        // EnumerateDocuments leaves out, and it finishes before any file below is changed; if it
        // fails, the restore stops with its exception.
        if (overwritten != BackupParts.None)
        {
            progress?.Invoke(L.T("P.Safety"));
            Directory.CreateDirectory(paths.BackupRoot);
            var safety = Path.Combine(paths.BackupRoot, "Vor-Wiederherstellung-" + DefaultFileName(overwritten));
            Create(safety, overwritten, progress);
            notes.Add(L.T("B.SafetyDone", safety));
        }

        // The archive stays open for all the parts below.
        using var zip = ZipFile.OpenRead(zipPath);
        Directory.CreateDirectory(paths.DataFolder);

        // Root with a trailing separator, so SafeTarget keeps Documents entries inside the data
        // folder.
        var root = Path.GetFullPath(paths.DataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // --- TD-8-Daten ---

        if (parts.HasFlag(BackupParts.Documents))
        {
            progress?.Invoke(L.T("P.RestoreDocs"));
            // Pools are cleared first so the database file and its companions can be deleted or
            // replaced.
            SqliteConnection.ClearAllPools();

            // Liegt die Datenbank in der Sicherung, kommen die alte und ihre Begleitdateien vorher weg.
            if (zip.Entries.Any(e => e.FullName == "Documents/TrackOfTheDay.db"))
                foreach (var old in TdPaths.WithCompanions(paths.SqliteDatabase).Where(File.Exists))
                    File.Delete(old);

            // Entries with an empty Name are folder entries and are skipped. Entries that resolve
            // outside the data folder are dropped silently and not counted.
            var restored = 0;
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("Documents/", StringComparison.Ordinal) && e.Name.Length > 0))
            {
                var target = SafeTarget(root, entry.FullName["Documents/".Length..]);
                if (target is null)
                    continue;
                Extract(entry, target);
                restored++;
            }
            notes.Add(L.T("B.DocsRestored", restored, paths.DataFolder));
        }

        if (parts.HasFlag(BackupParts.Td7Portable))
        {
            progress?.Invoke(L.T("P.RestorePortable"));
            // The existing TD 8 database and the companion files TdPaths.WithCompanions lists are
            // removed before the portable file takes its place.
            SqliteConnection.ClearAllPools();
            foreach (var old in TdPaths.WithCompanions(paths.SqliteDatabase).Where(File.Exists))
                File.Delete(old);

            // Create sets Td7Portable in the manifest only after writing this entry.
            Extract(zip.GetEntry("Portable/TrackOfTheDay.db")!, paths.SqliteDatabase);
            // The note lists only the record tables, each with its count from the manifest,
            // formatted with group separators.
            notes.Add(L.T("B.PortableRestored") + " " + string.Join(", ", manifest.Td7Counts
                .Where(kv => TdPaths.RecordTables.Contains(kv.Key))
                .Select(kv => $"{kv.Key} {kv.Value:N0}")));
        }

        // --- Anhänge außerhalb des Ordners ---

        if ((parts & (BackupParts.Documents | BackupParts.Td7Portable)) != 0 && manifest.External.Count > 0)
        {
            // Maps each workspace file's original path to its restored location, keyed ignoring
            // case, for rewriting the workspace file afterwards.
            var rewritten = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ext in manifest.External)
            {
                var entry = zip.GetEntry(ext.Entry);
                if (entry is null)
                    continue;
                // Only the kind Workspace and the record-table names are restored; entries of any
                // other kind are skipped.
                if (ext.Kind != "Workspace" && !TdPaths.RecordTables.Contains(ext.Kind))
                    continue;
                // Attachments go into the folder TD uses for their table, and workspace files into
                // a Wiederhergestellt folder under the cache.
                var folder = ext.Kind == "Workspace"
                    ? Path.Combine(paths.Cache, "Wiederhergestellt")
                    : paths.FolderOf(ext.Kind);
                var folderRoot = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Only the bare entry name is used, so folder parts stored in the entry path play
                // no role in the target.
                var target = SafeTarget(folderRoot, entry.Name);
                if (target is null)
                    continue;
                Extract(entry, target);
                if (ext.Kind == "Workspace")
                    rewritten[ext.Original] = target;
            }
            // Rewrite gets the mapping even when it is empty; its returned count decides whether a
            // second note is added.
            var n = Workspace.Rewrite(Workspace.FileOf(paths), rewritten);
            notes.Add(L.T("B.ExternalRestored", manifest.External.Count) +
                      (n > 0 ? " " + L.T("B.WorkspaceRewritten", n) : ""));
        }

        // With the TD 8 data back in place, the Analyzer checks the referenced files, and Repairs
        // relinks any issue that is not plain missing. The number still missing comes from the
        // same analysis.
        if ((parts & (BackupParts.Documents | BackupParts.Td7Portable)) != 0 && File.Exists(paths.SqliteDatabase))
        {
            progress?.Invoke(L.T("P.CheckFiles"));
            var result = new Analyzer(paths).Run();
            if (result.FileIssues.Any(i => i.State != FileState.Missing))
                notes.Add(new Repairs(paths).RelinkFiles(result.FileIssues));

            // Was trotzdem fehlt, wird gemeldet.
            var still = result.FileIssues.Count(i => i.State == FileState.Missing);
            if (still > 0)
                notes.Add(L.T("B.StillMissing", still));
        }

        // --- TD-7-Datei zurück (nur am Windows-Ziel nutzbar) ---

        if (parts.HasFlag(BackupParts.Td7Database))
        {
            progress?.Invoke(L.T("P.RestoreTd7"));
            ReleaseLocalDb();
            // When no .mdf is found, TD's default location is used.
            var mdf = FindTd7Mdf() ?? paths.DefaultLegacyMdf;
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("TD7/", StringComparison.Ordinal) && e.Name.Length > 0))
            {
                // Targets by extension: .mdf goes to the chosen path, .ldf to its _log.ldf
                // partner, and anything else next to the .mdf under its own name.
                var target = entry.Name.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase)
                    ? mdf
                    : entry.Name.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)
                        ? LdfOf(mdf)
                        : Path.Combine(Path.GetDirectoryName(mdf)!, entry.Name);
                Extract(entry, target);
            }
            notes.Add(L.T("B.Td7Restored", mdf));
        }

        // --- Einstellungen ---

        if (parts.HasFlag(BackupParts.WindowsSettings))
        {
            // Settings go back below LocalApplicationData at the relative path they were saved
            // from, kept inside that folder by SafeTarget.
            var localRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var restored = 0;
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("WindowsSettings/", StringComparison.Ordinal) && e.Name.Length > 0))
            {
                var target = SafeTarget(localRoot, entry.FullName["WindowsSettings/".Length..]);
                if (target is null)
                    continue;
                Extract(entry, target);
                restored++;
            }
            notes.Add(L.T("B.SettingsRestored", restored));
        }

        // Releases pooled SQLite handles opened during the restore before returning.
        SqliteConnection.ClearAllPools();
        // The notes are joined by newlines, in the order the parts were handled.
        return string.Join("\n", notes);
    }

    /// <summary>Ziel innerhalb des Wurzelordners – verhindert, dass eine Sicherung Dateien anderswo ablegt.</summary>
    private static string? SafeTarget(string root, string relative)
    {
        // Example: root /data/ with ../x.txt resolves to /x.txt, which fails the prefix test and
        // gives null; sub/a.jpg gives /data/sub/a.jpg.
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        return target.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? target : null;
    }

    private static void Extract(ZipArchiveEntry entry, string target)
    {
        // Creates the target's folder when needed.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Über eine Zwischendatei, damit eine gerade geöffnete Datenbank nicht halb überschrieben wird.
        var partial = target + ".tdd-restore";
        // Overwrites any leftover .tdd-restore file; EnumerateDocuments skips files with that
        // suffix.
        entry.ExtractToFile(partial, true);
        // The rename replaces the existing target in a single step.
        File.Move(partial, target, true);
        try
        {
            File.SetLastWriteTime(target, entry.LastWriteTime.LocalDateTime);
        }
        catch (Exception)
        {
            // Der Zeitstempel ist nur Zugabe.
        }
    }

    /// <summary>
    /// Removes a file if it exists and swallows any error, so cleanup cannot replace the real
    /// outcome with a new exception.
    /// </summary>
    private static void DeleteQuietly(string file)
    {
        try
        {
            if (File.Exists(file))
                File.Delete(file);
        }
        catch (Exception) { }
    }

    /// <summary>Große Ordner, die sich von der Sicherung ausschließen lassen.</summary>
    public static readonly string[] LargeFolders = ["Offline Maps", "Terrain3D", "SurfaceData", "WebView2"];

    /// <summary>
    /// Extensions, matched ignoring case, whose files AddFile stores without compression.
    /// </summary>
    private static readonly HashSet<string> Precompressed = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".zip", ".tdb", ".pmtiles",
        ".mbtiles", ".tar", ".mp3", ".mp4", ".kmz", ".gz", ".7z"
    };
}
