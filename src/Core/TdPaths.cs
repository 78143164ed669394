using System;
using System.Collections.Generic;
using System.IO;

namespace TDDiagnostics.Core;

/// <summary>
/// Bekannte Speicherorte an einem Ort. Der TD-Datenordner liegt standardmäßig unter den
/// Eigenen Dateien und lässt sich über eine Umgebungsvariable umlenken.
/// </summary>
public sealed class TdPaths
{
    /// <summary>
    /// When this variable is set and not empty, it replaces the default data folder.
    /// </summary>
    public const string DataFolderOverrideVariable = "TRACKOFTHEDAY_DATA_FOLDER";

    public TdPaths(string dataFolder, string userProfile)
    {
        DataFolder = dataFolder;
        UserProfile = userProfile;
    }

    public static TdPaths Default()
    {
        string? configured = Environment.GetEnvironmentVariable(DataFolderOverrideVariable);
        string dataFolder = !string.IsNullOrEmpty(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Track of the day");
        return new TdPaths(dataFolder, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    public string DataFolder { get; }

    public string UserProfile { get; }

    public string SqliteDatabase => Path.Combine(DataFolder, "TrackOfTheDay.db");

    /// <summary>
    /// The migration temp database sits next to the main file, so it shares its folder and name
    /// stem.
    /// </summary>
    public string MigrationTempDatabase => SqliteDatabase + ".uebernahme";

    public string DatabaseFilesRoot => Path.Combine(DataFolder, "DatabaseFiles");

    public string Cache => Path.Combine(DataFolder, "Cache");

    public string LegacyGpxArchive => Path.Combine(Cache, "GpxArchive");

    public string LegacyPoiArchive => Path.Combine(Cache, "POIArchive");

    public string BackupRoot => Path.Combine(DataFolder, "TDD-Sicherungen");

    public string DefaultLegacyMdf => Path.Combine(UserProfile, "TrackOfTheDay.GpxDataModel.mdf");

    public string DefaultLegacyLdf => Path.Combine(UserProfile, "TrackOfTheDay.GpxDataModel_log.ldf");

    /// <summary>Zielordner eines TD-8-Datensatzes innerhalb der Datenbankdateien.</summary>
    public string FolderOf(string table) => table switch
    {
        "Tracks" => Path.Combine(DatabaseFilesRoot, "Tracks"),
        "Routes" => Path.Combine(DatabaseFilesRoot, "Routes"),
        _ => Path.Combine(DatabaseFilesRoot, "POIs"),
    };

    /// <summary>Herkunft bei der Übernahme: POIs lagen im POI-Archiv.</summary>
    public string LegacyFolderOf(string table) => table == "POIs" ? LegacyPoiArchive : LegacyGpxArchive;

    /// <summary>
    /// Die Datenbankdatei mit ihren WAL- und Shared-Memory-Begleitern.
    /// </summary>
    public static IEnumerable<string> WithCompanions(string databaseFile)
    {
        // The main file comes first; callers use Skip(1) to get only the companions.
        yield return databaseFile;
        yield return databaseFile + "-wal";             // dazugehörende WAL-Datei
        yield return databaseFile + "-shm";             // dazugehörende Shared-Memory-Datei
    }

    /// <summary>Reihenfolge der Tabellen: Referenztabellen vor den Datensätzen.</summary>
    public static readonly string[] AllTables =
    [
        "POITypes", "POICategories", "Tracks", "Routes", "POIs",
    ];

    public static readonly string[] RecordTables = ["Tracks", "Routes", "POIs"];
}
