/*
 * Opens TD-8 SQLite database files and runs the small queries the diagnostics need: the
 * initialization check, table and column lookups, the quick integrity check, the version list and
 * GUID sets. Connections are always opened with pooling off. The helpers that accept a transaction
 * attach it to their command, so they can run inside a caller's open transaction, as Remigrate
 * does with Scalar and ReadColumns.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace TDDiagnostics.Core;

/// <summary>
/// Zugriff auf die SQLite-Datenbank von TD 8.
/// </summary>
public static class TdSqlite
{
    /// <summary>
    /// Neither mode includes create, so a missing file makes Open throw instead of creating an
    /// empty database. DefaultTimeout sets 30 seconds for commands.
    /// </summary>
    public static SqliteConnection Open(string databaseFile, bool readOnly)
    {
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
            Pooling = false,                            // sonst liegt die Sperre nach dem Aufräumen weiter
            DefaultTimeout = 30,
        }.ConnectionString;

        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>Öffnet die Datei und legt sie an, falls sie fehlt.</summary>
    public static SqliteConnection Create(string databaseFile)
    {
        // ReadWriteCreate creates an empty file when none exists; pooling is off as in Open.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ConnectionString;
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>True, sobald TD 8 die Datenbank angelegt hat (Tabelle SupportedVersions vorhanden).</summary>
    public static bool IsInitialized(SqliteConnection connection) =>
        Scalar(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SupportedVersions'") > 0;

    /// <summary>
    /// The name is bound as a parameter, so it is matched literally; only entries of type table
    /// count, not views.
    /// </summary>
    public static bool TableExists(SqliteConnection connection, string table)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name";
        command.Parameters.AddWithValue("@name", table);
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Reads the first column of the first row. No rows gives null, which Convert.ToInt64 turns
    /// into 0.
    /// </summary>
    public static long Scalar(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// quick_check yields "ok" when it finds no problem, otherwise the first problem it found; "?"
    /// appears only for a null result.
    /// </summary>
    public static string QuickCheck(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check";
        return Convert.ToString(command.ExecuteScalar()) ?? "?";
    }

    public static List<string> ReadVersions(SqliteConnection connection)
    {
        var versions = new List<string>();
        // A database without the table returns an empty list rather than failing.
        if (!TableExists(connection, "SupportedVersions")) return versions;

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM \"SupportedVersions\"";
        using SqliteDataReader reader = command.ExecuteReader();
        // Spalte "Version"; fehlt sie, die erste Spalte.
        int versionColumn = Enumerable.Range(0, reader.FieldCount)
            .FirstOrDefault(i => reader.GetName(i).Equals("Version", StringComparison.OrdinalIgnoreCase));
        while (reader.Read())
        {
            versions.Add(Convert.ToString(reader.GetValue(versionColumn)) ?? "?");
        }

        return versions;
    }

    /// <summary>
    /// Column 1 of table_info is the column name. A missing table yields no rows and so an empty
    /// set.
    /// </summary>
    public static HashSet<string> ReadColumns(SqliteConnection connection, string table, SqliteTransaction? transaction = null)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA table_info(\"{table}\")";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) columns.Add(reader.GetString(1));
        return columns;
    }

    /// <summary>
    /// Stored GUID strings are compared ignoring case, so upper- and lower-case forms of the same
    /// GUID count once; NULL values are excluded by the query.
    /// </summary>
    public static HashSet<string> ReadGuids(SqliteConnection connection, string table)
    {
        var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"""SELECT "GUID" FROM "{table}" WHERE "GUID" IS NOT NULL""";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) guids.Add(Convert.ToString(reader.GetValue(0))!);
        return guids;
    }
}
