/*
 * Plays a transfer ZIP, described by its manifest, into a target installation while leaving
 * existing entries in place. Import reads the manifest, writes a backup of the target, then opens
 * the archive and keeps it in the zip field, which every private step reads. The requested parts
 * decide the steps: tracks, routes and POIs go into the SQLite database or into the archive
 * folder, followed by workspace, settings and extras. Each step appends a line to report, and
 * Import returns those lines joined by newlines.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace TDDiagnostics.Core.Crossgrade;

/// <summary>
/// Spielt eine geöffnete Übertragungsdatei in eine Zielinstallation ein. Nichts wird
/// überschrieben: vorhandene Einträge bleiben unberührt, doppelte Tracks und Routen
/// entstehen nicht zweimal, ein gemeinsames Objekt wird aus der Quelle ergänzt.
/// </summary>
public sealed class CrossgradeImporter
{
    private readonly Variant target;
    /// <summary>
    /// Set by Import and disposed when Import returns, so CopyEntry, ReadGpx and the other steps
    /// that read it only work while Import is running.
    /// </summary>
    private ZipArchive? zip;
    private CrossgradeManifest? manifest;
    private readonly List<string> report = [];

    public CrossgradeImporter(Variant target) => this.target = target;

    /// <summary>
    /// The order matters: the backup is written before the archive is opened and before any target
    /// file is changed.
    /// </summary>
    public string Import(string zipPath, CrossParts parts, Action<string>? progress = null)
    {
        Crossgrade.EnsureNothingRunning();
        manifest = Crossgrade.ReadManifest(zipPath);

        progress?.Invoke(L.T("P.Safety"));
        if (SafetyBackup() is { } backup) report.Add(L.T("B.SafetyDone", backup));

        // Assigns both the field and a local, so the using on the local disposes the archive after
        // all steps have run.
        using var open = zip = ZipFile.OpenRead(zipPath);

        // Either flag leads into the same data step, which checks each flag again on its own.
        if (parts.HasFlag(CrossParts.TracksAndRoutes) || parts.HasFlag(CrossParts.Pois))
        {
            progress?.Invoke(L.T("X.P.Data"));
            if (target.IsTd) ImportIntoDatabase(parts);
            else ImportIntoArchive(parts);
        }
        // When the manifest has no session entries, the session file is not read or rewritten at
        // all.
        if (parts.HasFlag(CrossParts.Workspace) && manifest.Session.Count > 0)
        {
            progress?.Invoke(L.T("X.P.Workspace"));
            ImportSession();
        }
        if (parts.HasFlag(CrossParts.Settings) && !manifest.Settings.IsEmpty)
            report.Add(SettingsStore.Write(target, manifest.Settings));
        if (parts.HasFlag(CrossParts.Extras) && manifest.Extras.Count > 0)
        {
            progress?.Invoke(L.T("X.P.Extras"));
            ImportExtras();
        }
        // Releases pooled SQLite connections so the database file is not kept open after the
        // import.
        SqliteConnection.ClearAllPools();
        return string.Join("\n", report);
    }

    /// <summary>
    /// Ein genommenes Objekt wird nie blind ersetzt. Vorher wird deshalb – wie vor jeder
    /// anderen Änderung – eine Datensicherung der Zielinstallation geschrieben.
    /// </summary>
    private string? SafetyBackup()
    {
        // Pairs of source path and entry name: data files go under "Data/", config files under
        // "Config/<parent folder name>/".
        var files = new List<(string Path, string Entry)>();
        if (Directory.Exists(target.DataRoot))
        {
            // Full paths with a trailing separator, so the prefix test matches only files inside a
            // folder: "...\Offline Maps\" does not match "...\Offline Maps 2\x". The backup folder
            // is excluded so earlier backups are not packed again.
            var skip = BackupService.LargeFolders
                .Append("TDD-Sicherungen").Append("Offline Maps")
                .Select(folder => Path.GetFullPath(Path.Combine(target.DataRoot, folder)) + Path.DirectorySeparatorChar)
                .ToList();
            foreach (var file in Directory.EnumerateFiles(target.DataRoot, "*", SearchOption.AllDirectories))
            {
                if (skip.Any(s => Path.GetFullPath(file).StartsWith(s, StringComparison.OrdinalIgnoreCase))) continue;
                // Example: DataRoot\Tracks\a.gpx becomes the entry "Data/Tracks/a.gpx".
                files.Add((file, "Data/" + Path.GetRelativePath(target.DataRoot, file).Replace('\\', '/')));
            }
        }
        // FindUserConfig may yield null, and nulls are skipped. The duplicate test compares path
        // strings exactly.
        string?[] settings = [target.SessionFile, target.SettingsJson, target.FindUserConfig()];
        foreach (var extra in settings)
            if (extra is not null && File.Exists(extra) && !files.Any(f => f.Path == extra))
                files.Add((extra, "Config/" + Path.GetFileName(Path.GetDirectoryName(extra)!) + "/" + Path.GetFileName(extra)));
        // Without any file to save there is no backup, and Import adds no report line.
        if (files.Count == 0) return null;

        var folder = Path.Combine(target.DataRoot, "TDD-Sicherungen");
        Directory.CreateDirectory(folder);
        var archive = Path.Combine(folder, $"Vor-Crossgrade-{target.Product}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // Pooled connections are released before the database files are read.
        SqliteConnection.ClearAllPools();
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        foreach (var (path, entry) in files)
        {
            // ReadWrite and Delete sharing let a file be read even while another handle has it
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var copy = zip.CreateEntry(entry, CompressionLevel.Fastest).Open();
            stream.CopyTo(copy);
        }
        return archive;
    }

    // ───────────────────────────── Übertragung → Datenbank der Zielinstallation

    private void ImportIntoDatabase(CrossParts parts)
    {
        // Used here only for FolderOf, which gives the folder where a table's attachment files go.
        var paths = new TdPaths(target.DataRoot, string.Empty);
        Directory.CreateDirectory(target.DataRoot);
        // Decides between creating a new database file and opening the existing one.
        var createNew = !File.Exists(target.Database);
        using var connection = createNew ? TdSqlite.Create(target.Database) : TdSqlite.Open(target.Database, false);
        // The schema runs for a new file or an uninitialised one, and it runs before the
        // transaction starts.
        if (createNew || !TdSqlite.IsInitialized(connection))
        {
            using var command = connection.CreateCommand();
            command.CommandText = TdSchema.SchemaDdl;
            command.ExecuteNonQuery();
        }
        // Every insert shares this transaction and is committed only at the end; attachment files
        // already copied to disk are not part of it.
        using var tx = connection.BeginTransaction();
        int imported = 0, skipped = 0;
        if (parts.HasFlag(CrossParts.TracksAndRoutes))
        {
            // Was bereits vorhanden ist, lernt der Import aus den Zeilen des Ziels statt
            // auf die Dateinamen zu hoffen. Tracks und Routen werden getrennt abgeglichen:
            // ein Track darf eine gleichnamige Route nicht unterdrücken, und umgekehrt.
            var known = new Dictionary<string, (HashSet<string> Guids, HashSet<string> Identifiers)>(StringComparer.OrdinalIgnoreCase)
            { ["Tracks"] = Known(connection, tx, "Tracks"), ["Routes"] = Known(connection, tx, "Routes") };
            foreach (var item in manifest!.Items)
            {
                // The "or" pattern applies to Kind only: a row must exist and the kind must be
                // Track or Route.
                if (item.Row is not null && item.Kind is "Track" or "Route")
                {
                    var table = item.Kind + "s";   // Track→Tracks, Route→Routes
                    // On this path duplicates are found by GUID alone, so an item without a GUID
                    // is always inserted.
                    if (item.Guid is not null && known[table].Guids.Contains(item.Guid)) { skipped++; continue; }
                    // CopyEntry returns the file name actually used, which may be suffixed or an
                    // existing file of equal size, and that name becomes the Attachment.
                    var stored = CopyEntry(item.Entry, paths.FolderOf(table), PortablePath.FileName(item.Entry));
                    var row = FromJson(item.Row);
                    row["Attachment"] = stored;
                    Insert(connection, tx, table, row);
                    // Recording the GUID also skips a second copy within the same manifest.
                    if (item.Guid is not null) known[table].Guids.Add(item.Guid);
                    imported++;
                }
                else
                {
                    // Einträge ohne Gegenstück zur Datenbankzeile werden aus ihrer GPX-Datei
                    // gelesen und als fertige Dateien eingestellt.
                    foreach (var gpx in ReadGpx(item.Entry))
                    {
                        var table = gpx.Kind + "s";
                        if (known[table].Identifiers.Contains(gpx.Identifier)) { skipped++; continue; }
                        // One new GUID names both the stored file and the row, matching the
                        // Attachment set in RowFor.
                        var guid = Guid.NewGuid().ToString();
                        var stored = Path.Combine(paths.FolderOf(table), guid + ".gpx");
                        Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
                        gpx.ToDocument().Save(stored);
                        Insert(connection, tx, table, RowFor(gpx, guid));
                        known[table].Identifiers.Add(gpx.Identifier);
                        imported++;
                    }
                }
            }
            report.Add(L.T("X.R.Database", imported, target.Database) + (skipped > 0 ? " " + L.T("X.R.Duplicates", skipped) : ""));
        }
        int pois = 0, poiSkipped = 0;
        if (parts.HasFlag(CrossParts.Pois) && manifest.Pois.Count > 0)
        {
            // POIs are matched by GUID only; the identifier set is not used.
            var known = Known(connection, tx, "POIs");
            foreach (var poi in manifest.Pois)
            {
                if (poi.Guid is not null && known.Guids.Contains(poi.Guid)) { poiSkipped++; continue; }
                var row = poi.Row is not null ? FromJson(poi.Row) : new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Fields from the manifest override the stored row, while the TryAdd calls below
                // only fill keys the row lacks, even ones holding null.
                row["GUID"] = poi.Guid ?? Guid.NewGuid().ToString();
                // When the row has no Identifier, or it is null, the GUID is used.
                if (!row.TryGetValue("Identifier", out var identifier) || identifier is null) row["Identifier"] = row["GUID"];
                row["Name"] = poi.Name;
                row["Latitude"] = poi.Latitude;
                row["Longitude"] = poi.Longitude;
                row["Elevation"] = poi.Elevation;
                foreach (var (key, value) in new (string, string?)[]
                {
                    ("Description", poi.Description), ("Comment", poi.Comment), ("Address", poi.Address),
                    ("Phone", poi.Phone), ("WebSite", poi.WebSite), ("HashTags", poi.HashTags)
                })
                    row.TryAdd(key, value);
                row.TryAdd("Rating", poi.Rating);
                // Type and category arrive as names and are turned into ids, creating lookup rows
                // when needed; a blank name gives null.
                row["POITypeId"] = LookupId(connection, tx, "POITypes", poi.Type);
                row["POICategoryId"] = LookupId(connection, tx, "POICategories", poi.Category);
                row["Attachment"] = poi.Image is null ? null : CopyEntry(poi.Image, paths.FolderOf("POIs"), PortablePath.FileName(poi.Image));
                Insert(connection, tx, "POIs", row);
                // GUID was set above to a string, so the cast holds.
                known.Guids.Add((string)row["GUID"]!);
                pois++;
            }
            report.Add(L.T("X.R.Pois", pois) + (poiSkipped > 0 ? " " + L.T("X.R.Duplicates", poiSkipped) : ""));
        }
        tx.Commit();
    }

    /// <summary>
    /// Reads GUID and Identifier from every row; GUIDs compare case-insensitively, identifiers
    /// exactly. Convert.ToString also handles values not stored as text.
    /// </summary>
    private static (HashSet<string> Guids, HashSet<string> Identifiers) Known(SqliteConnection connection, SqliteTransaction transaction, string table)
    {
        var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT \"GUID\", \"Identifier\" FROM \"{table}\"";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(0)) guids.Add(Convert.ToString(reader.GetValue(0))!);
            if (!reader.IsDBNull(1)) identifiers.Add(Convert.ToString(reader.GetValue(1))!);
        }
        return (guids, identifiers);
    }

    /// <summary>
    /// Die Datenbankzeile zu einer eingelesenen GPX-Datei.
    /// </summary>
    public static Dictionary<string, object?> RowFor(GpxItem gpx, string guid)
    {
        // Distance is rounded to 3 decimals; the total elevation change is ascent plus descent,
        // e.g. 120.456 + 80.1 gives 200.56 after rounding.
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["GUID"] = guid, ["Identifier"] = gpx.Identifier, ["Name"] = gpx.Name, ["Attachment"] = guid + ".gpx",
            ["Description"] = gpx.Description, ["Source"] = "Crossgrade",
            ["Distance"] = Math.Round(gpx.DistanceKm, 3), ["PointCount"] = gpx.PointCount,
            ["ElevationMax"] = gpx.ElevationMax, ["ElevationDeltaUp"] = Math.Round(gpx.ElevationUp, 2),
            ["ElevationDeltaDown"] = Math.Round(gpx.ElevationDown, 2),
            ["ElevationDeltaTotal"] = Math.Round(gpx.ElevationUp + gpx.ElevationDown, 2),
        };
        // Times and duration are set only when both ends exist; 08:00 to 10:30 gives DurationHours
        // 2.5.
        if (gpx.Start is { } start && gpx.End is { } end)
        {
            row["Start"] = start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            row["End"] = end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            row["DurationHours"] = Math.Round((end - start).TotalHours, 2);
        }
        // Start and end coordinates come from the first and last points, rounded to 6 decimals.
        if (gpx.First is { } first && gpx.Last is { } last)
        {
            row["StartLatitude"] = Math.Round(first.Latitude, 6);
            row["StartLongitude"] = Math.Round(first.Longitude, 6);
            row["EndLatitude"] = Math.Round(last.Latitude, 6);
            row["EndLongitude"] = Math.Round(last.Longitude, 6);
        }
        return row;
    }

    /// <summary>Nachschlagen oder anlegen – Ursprungsfeldlisten kennen Arten als Text.</summary>
    private static long? LookupId(SqliteConnection connection, SqliteTransaction transaction, string table, string name)
    {
        // A blank name yields null so the foreign key column stays NULL and no lookup row is
        // created.
        if (string.IsNullOrWhiteSpace(name)) return null;
        using (var find = connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText = $"SELECT \"Id\" FROM \"{table}\" WHERE \"Name\" = @name COLLATE NOCASE";
            find.Parameters.AddWithValue("@name", name);
            // The first row whose name matches case-insensitively is reused; otherwise a row is
            // inserted and its rowid read in the same command.
            if (find.ExecuteScalar() is { } existing) return Convert.ToInt64(existing);
        }
        using var create = connection.CreateCommand();
        create.Transaction = transaction;
        create.CommandText = $"INSERT INTO \"{table}\" (\"Name\") VALUES (@name); SELECT last_insert_rowid();";
        create.Parameters.AddWithValue("@name", name);
        return Convert.ToInt64(create.ExecuteScalar());
    }

    /// <summary>Einfügen, aber nur Spalten, die die Zielinstallation aus eigener Kraft kennt.</summary>
    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, string table,
        Dictionary<string, object?> row)
    {
        var columns = TdSqlite.ReadColumns(connection, table, transaction);
        // Keys that are not columns of the target table are dropped without notice, and Id is left
        // out so SQLite assigns it.
        var names = row.Where(kv => columns.Contains(kv.Key) && !kv.Key.Equals("Id", StringComparison.OrdinalIgnoreCase)).ToList();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"INSERT INTO \"{table}\" ({string.Join(", ", names.Select(kv => "\"" + kv.Key + "\""))}) " +
                              $"VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
        // Parameters are numbered in column order: @p0, @p1, and so on; null becomes DBNull.
        for (int i = 0; i < names.Count; i++) command.Parameters.AddWithValue("@p" + i, names[i].Value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns JSON values into SQLite-friendly ones: 3 becomes 3L, 3.5 becomes a double, true and
    /// false become 1 and 0, and arrays or objects are stored as raw JSON text.
    /// </summary>
    private static Dictionary<string, object?> FromJson(Dictionary<string, JsonElement> row) =>
        row.ToDictionary(kv => kv.Key, kv => (object?)(kv.Value.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.String => kv.Value.GetString(),
            JsonValueKind.Number => kv.Value.TryGetInt64(out var n) ? n : kv.Value.GetDouble(),
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            _ => kv.Value.GetRawText()
        }), StringComparer.OrdinalIgnoreCase);

    // ───────────────────────────── eine der beiden Archiv-Varianten → Archiv-Ordner

    private void ImportIntoArchive(CrossParts parts)
    {
        var root = target.ArchiveRoot;
        // The batch folder name combines the source variant's localised name with the manifest's
        // creation date in yyyy-MM-dd form.
        var batch = Path.Combine(root, GpxTools.SafeFileName($"Crossgrade {L.T(new Variant(manifest!.Source, target.Folders).NameKey)} {manifest.Created:yyyy-MM-dd}"));
        // Normalised with exactly one trailing separator for the containment test below.
        var fullRoot = Path.GetFullPath(Path.Combine(root, ".")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int imported = 0;
        if (parts.HasFlag(CrossParts.TracksAndRoutes))
        {
            foreach (var item in manifest.Items)
            {
                if (item.ArchiveRelative is not null)
                {
                    // Aus einem individuell gelegten Archiv zurück an seinen festen Ort.
                    var target = Path.GetFullPath(Path.Combine(root, item.ArchiveRelative.Replace('/', Path.DirectorySeparatorChar)));
                    // Paths that resolve outside the archive root, for example through "..", are
                    // skipped.
                    if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    var existing = zip!.GetEntry(item.Entry);
                    // A file of the same length at the target path counts as already present; size
                    // is the only comparison.
                    if (existing is not null && File.Exists(target) && new FileInfo(target).Length == existing.Length) continue;
                    // When another file sits at the original path, the copy goes into the batch
                    // folder instead of replacing it.
                    var folder = File.Exists(target) ? batch : Path.GetDirectoryName(target)!;
                    CopyEntry(item.Entry, folder, Path.GetFileName(target));
                    imported++;
                }
                else
                {
                    // Items without a fixed location are grouped under Routes or Tracks in the
                    // batch folder; CopyEntry adds -2, -3 on name clashes.
                    var folder = Path.Combine(batch, item.Kind == "Route" ? "Routes" : "Tracks");
                    CopyEntry(item.Entry, folder, GpxTools.SafeFileName(item.Name) + ".gpx");
                    imported++;
                }
            }
        }
        if (parts.HasFlag(CrossParts.Pois) && manifest.Pois.Count > 0)
        {
            // Im Archiv-Ordner gibt es keine POI-Datenbank; die POIs kommen als
            // Wegpunkte in eine POIs-Datei des Einspielordners.
            Directory.CreateDirectory(batch);
            // The POIs are written as waypoints into POIs.gpx, and their images are copied next to
            // it into POI-Bilder.
            GpxTools.WaypointDocument(manifest.Pois).Save(Path.Combine(batch, "POIs.gpx"));
            foreach (var poi in manifest.Pois.Where(p => p.Image is not null))
                CopyEntry(poi.Image!, Path.Combine(batch, "POI-Bilder"), PortablePath.FileName(poi.Image!));
            report.Add(L.T("X.R.PoisAsGpx", manifest.Pois.Count, Path.Combine(batch, "POIs.gpx")));
        }
        // imported counts only copied items; files skipped as present or out of root are not
        // counted.
        report.Add(L.T("X.R.Archive", imported, root));
    }

    // ───────────────────────────── Arbeitsbereich

    private void ImportSession()
    {
        // Die Dateien des Arbeitsbereichs werden in einen eigenen Ordner kopiert und
        // von dort aus eingetragen.
        var folder = Path.Combine(target.DataRoot, "Crossgrade", "Session");
        // Maps each manifest entry to its copied path, so an entry used by several session items
        // is copied once.
        var stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        JsonArray array;
        try
        {
            // A missing file or a JSON value that is not an array starts an empty list; a parse
            // error adds a report line and leaves the session untouched.
            array = (File.Exists(target.SessionFile)
                    ? JsonNode.Parse(File.ReadAllText(target.SessionFile)) as JsonArray : null)
                ?? [];
        }
        catch (Exception)
        {
            report.Add(L.T("X.SettingsUnreadable", target.SessionFile));
            return;
        }
        int added = 0;
        foreach (var session in manifest!.Session)
        {
            if (!stored.TryGetValue(session.Entry, out var file))
            {
                file = Path.Combine(folder, CopyEntry(session.Entry, folder, PortablePath.FileName(session.Entry)));
                stored[session.Entry] = file;
            }
            // Name plus stored path identify an entry; because CopyEntry reuses an equal-size
            // file, running the import again finds the same path and adds nothing.
            if (array.OfType<JsonObject>().Any(i => (string?)i["Name"] == session.Name && (string?)i["Filename"] == file)) continue;
            // The two session formats differ: the WPF form adds Identifier and HeaderVersion, the
            // other adds CachedFilename.
            JsonObject entry = !target.IsWpf
                ? new JsonObject { ["Name"] = session.Name, ["Filename"] = file, ["CachedFilename"] = null, ["Type"] = session.Type, ["IsSelected"] = session.Selected }
                : new JsonObject
                  {
                      ["Name"] = session.Name, ["Identifier"] = string.Empty, ["Filename"] = file,
                      ["Type"] = session.Type, ["IsSelected"] = session.Selected, ["HeaderVersion"] = 0
                  };
            array.Add(entry);
            added++;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target.SessionFile)!);
        // Writing to a temporary file first and then moving it over the old one means an
        // interrupted write leaves the old session file intact.
        var temp = target.SessionFile + ".tdd";
        File.WriteAllText(temp, array.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, target.SessionFile, true);
        report.Add(L.T("X.R.Workspace", added));
    }

    // ───────────────────────────── Ergänzungen, Datenträger, Drittmedien

    private void ImportExtras()
    {
        int created = 0;
        var root = Path.GetFullPath(target.DataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in manifest!.Extras)
        {
            // Entry names are expected to start with "Extras/"; "Extras/Maps/a.bin" becomes
            // "Maps\a.bin" on Windows.
            var relative = entry["Extras/".Length..].Replace('/', Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(Path.Combine(target.DataRoot, relative));
            // Destinations outside the data root and files that already exist are skipped, so
            // nothing is overwritten.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase) || File.Exists(destination)) continue;
            var source = zip!.GetEntry(entry);
            // An extra named in the manifest but absent from the archive is skipped silently.
            if (source is null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            source.ExtractToFile(destination);
            created++;
        }
        report.Add(L.T("X.R.Extras", created));
    }

    // ───────────────────────────── GPX aus dem Archiv

    private List<GpxItem> ReadGpx(string entryName)
    {
        var entry = zip!.GetEntry(entryName);
        if (entry is null) return [];
        // The entry is extracted to a unique temporary file because GpxTools.Read reads from a
        // path; finally removes it even when reading fails.
        var temp = Path.Combine(Path.GetTempPath(), $"tdd-{Guid.NewGuid():N}.gpx");
        try
        {
            entry.ExtractToFile(temp);
            return GpxTools.Read(temp);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    /// <summary>Eine Datei aus der Übertragung in einen Ordner ziehen; gibt den Namen zurück.</summary>
    private string CopyEntry(string entryName, string folder, string fileName)
    {
        // A manifest entry missing from the archive aborts with its name as the message.
        var entry = zip!.GetEntry(entryName) ?? throw new InvalidDataException(entryName);
        Directory.CreateDirectory(folder);
        var name = fileName;
        var destination = Path.Combine(folder, name);
        int number = 2;
        // An existing file of equal length is reused and its name returned without copying;
        // otherwise the next numbered name is tried: "a.gpx" taken by a different size leads to
        // "a-2.gpx", then "a-3.gpx".
        while (File.Exists(destination))
        {
            if (new FileInfo(destination).Length == entry.Length) return name;
            name = $"{Path.GetFileNameWithoutExtension(fileName)}-{number}{Path.GetExtension(fileName)}"; destination = Path.Combine(folder, name); number++;
        }
        entry.ExtractToFile(destination);
        // Only the file name is returned; callers combine it with the folder themselves where they
        // need the path.
        return name;
    }
}
