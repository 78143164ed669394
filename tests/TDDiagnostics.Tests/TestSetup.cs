using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Data.Sqlite;
using TDDiagnostics;
using TDDiagnostics.Core;

[assembly: AvaloniaTestApplication(typeof(TDDiagnostics.Tests.TestApp))]

namespace TDDiagnostics.Tests;

/// <summary>The headless application the window tests run in.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Points the home folder (and with it Documents, AppData and this tool's settings) at a temp
    /// folder before any test runs, so no test reads or writes the real ones. The folders must
    /// exist: GetFolderPath gives an empty path for a missing one.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateHome()
    {
        var home = Directory.CreateTempSubdirectory("tdd-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable(TdPaths.DataFolderOverrideVariable, null);
    }
}

/// <summary>Tests that change the process culture (L.Set) or the static TD probe run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Serial
{
    public const string Name = "serial";
}

/// <summary>A temp folder with a TD data folder inside, removed after the test.</summary>
public sealed class TempInstall : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("tdd-test-").FullName;

    public TdPaths Paths { get; }

    public TempInstall()
    {
        Paths = new TdPaths(Path.Combine(Root, "Track of the day"), Path.Combine(Root, "home"));
        Directory.CreateDirectory(Paths.DataFolder);
        Directory.CreateDirectory(Paths.UserProfile);
    }

    /// <summary>Makes an initialized TD 8 database (or, with TdSchema's tables, any SQLite file).</summary>
    public static void CreateDatabase(string file, bool initialized = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var connection = TdSqlite.Create(file);
        if (initialized)
        {
            Execute(connection, TdSchema.SchemaDdl);
            Execute(connection, "INSERT INTO \"SupportedVersions\" (\"Version\") VALUES ('8.0')");
        }
        else
        {
            Execute(connection, "CREATE TABLE \"Scratch\" (\"Id\" INTEGER)");
        }
    }

    /// <summary>Adds a row to a record table and returns its id.</summary>
    public static long AddRow(string database, string table, string name, string? attachment, string? guid = null)
    {
        using var connection = TdSqlite.Open(database, readOnly: false);
        using var command = connection.CreateCommand();
        command.CommandText = $"INSERT INTO \"{table}\" (\"Name\", \"GUID\", \"Attachment\") VALUES (@name, @guid, @attachment); SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("@name", name);
        command.Parameters.AddWithValue("@guid", guid ?? Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("@attachment", (object?)attachment ?? DBNull.Value);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>A small GPX track file.</summary>
    public static void WriteGpx(string file, string name = "Ride")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, $"""
            <?xml version="1.0" encoding="utf-8"?>
            <gpx version="1.1" xmlns="http://www.topografix.com/GPX/1/1"><trk><name>{name}</name><trkseg>
            <trkpt lat="48.1000" lon="11.5000"><ele>500</ele><time>2024-05-04T08:00:00Z</time></trkpt>
            <trkpt lat="48.1100" lon="11.5200"><ele>520</ele><time>2024-05-04T09:30:00Z</time></trkpt>
            </trkseg></trk></gpx>
            """);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
