using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace TDDiagnostics.Core;

/// <summary>
/// Access to the SQL Server LocalDB instance that the diagnosed application uses.
/// </summary>
public static class LocalDb
{
    public const string InstanceName = "MSSQLLocalDB";
    public const string RegisteredDatabase = "TrackOfTheDay.GpxDataModel";

    /// <summary>
    /// Runs a sqllocaldb.exe command. Null when the tool is not installed; otherwise the exit code
    /// and its output, or -1 and "timeout" when it does not finish within 30 seconds.
    /// </summary>
    public static (int ExitCode, string Output)? RunSqlLocalDb(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sqllocaldb", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            // Both streams are read while the process runs, so neither can fill up and block it,
            // and the timeout covers the exit as well as the closing of both streams.
            var output = Task.WhenAll(process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
            if (!Task.WhenAll(output, process.WaitForExitAsync()).Wait(30_000))
            {
                return (-1, "timeout");
            }

            return (process.ExitCode, string.Concat(output.Result).Trim());
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Restarts the LocalDB instance: stop -k (kills it without waiting), start, and clear the
    /// client's pools so the next connection is a fresh one. Returns what sqllocaldb said, for the log.
    /// </summary>
    public static string Restart()
    {
        // Stop and start are run in order whatever the stop result, so a stopped instance is
        // simply started.
        var stop = RunSqlLocalDb($"stop {InstanceName} -k");
        var start = RunSqlLocalDb($"start {InstanceName}");
        // Pooled connections still refer to the killed instance; without clearing them the next
        // Open could reuse a dead one.
        SqlConnection.ClearAllPools();
        // A null result means sqllocaldb could not be started, shown as a dash in the log.
        return $"stop: {stop?.Output ?? "sqllocaldb –"}\nstart: {start?.Output ?? "sqllocaldb –"}";
    }

    /// <summary>
    /// Connects to the instance. First by the registered database name, accepted only when that
    /// database is backed by <paramref name="mdfPath" />; otherwise by attaching the .mdf file
    /// directly. Throws with the last connection error when neither works.
    /// </summary>
    public static SqlConnection Open(string mdfPath)
    {
        var byName = new SqlConnectionStringBuilder
        {
            DataSource = @"(LocalDb)\" + InstanceName,
            InitialCatalog = RegisteredDatabase,
            IntegratedSecurity = true,
            ConnectTimeout = 10,
            Encrypt = SqlConnectionEncryptOption.Optional,
            ApplicationName = "TD-Diagnostics",
        };
        var byFile = new SqlConnectionStringBuilder
        {
            DataSource = @"(LocalDb)\" + InstanceName,
            AttachDBFilename = mdfPath,
            IntegratedSecurity = true,
            ConnectTimeout = 10,
            Encrypt = SqlConnectionEncryptOption.Optional,
            ApplicationName = "TD-Diagnostics",
        };
        Exception? last = null;
        foreach (var builder in new[] { byName, byFile })
        {
            try
            {
                var connection = new SqlConnection(builder.ConnectionString);
                connection.Open();
                // The name can refer to a database backed by a different file; such a connection
                // is dropped and the attach attempt follows.
                if (builder == byName && !PointsTo(connection, mdfPath))
                {
                    connection.Dispose();
                    continue;
                }

                return connection;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        // Both failed: the message of the last exception, the attach attempt, is surfaced when
        // there is one.
        throw new InvalidOperationException(last?.Message ?? "LocalDB", last);
    }

    private static bool PointsTo(SqlConnection connection, string mdfPath)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT physical_name FROM sys.database_files WHERE type = 0";
        // A null result, no primary data file visible, is taken as a match.
        var file = command.ExecuteScalar() as string;
        // Both paths are made absolute and compared case-insensitively, matching Windows path
        // rules.
        return file is null || string.Equals(Path.GetFullPath(file), Path.GetFullPath(mdfPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Row counts per table, by table name.</summary>
    public static Dictionary<string, long> CountRows(SqlConnection connection)
    {
        var counts = new Dictionary<string, long>();
        foreach (var table in TdPaths.AllTables)
        {
            using var command = connection.CreateCommand();
            // Table names come from TdPaths.AllTables and are inserted unescaped inside brackets.
            command.CommandText = $"SELECT COUNT_BIG(*) FROM [{table}]";
            counts[table] = Convert.ToInt64(command.ExecuteScalar());
        }

        return counts;
    }

    /// <summary>The non-null values of the GUID column of one table.</summary>
    public static HashSet<string> ReadGuids(SqlConnection connection, string table)
    {
        // Case-insensitive so GUIDs differing only in letter case count once.
        var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT [GUID] FROM [{table?.Replace("]", "]]")}] WHERE [GUID] IS NOT NULL";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            guids.Add(Convert.ToString(reader.GetValue(0))!);
        }

        return guids;
    }

    /// <summary>
    /// Existing .mdf files that may hold the legacy database: the default location, plus every
    /// other file named by AttachDbFilename in a saved connection string.
    /// </summary>
    public static IEnumerable<string> FindLegacyMdfCandidates(TdPaths paths)
    {
        if (File.Exists(paths.DefaultLegacyMdf))
        {
            yield return paths.DefaultLegacyMdf;
        }

        foreach (var moved in ReadMovedDatabaseSettings())
        {
            // The default file is skipped here because it was already returned above; the
            // comparison is textual, so another spelling of the same path is returned twice.
            if (File.Exists(moved) && !string.Equals(moved, paths.DefaultLegacyMdf, StringComparison.OrdinalIgnoreCase))
            {
                yield return moved;
            }
        }
    }

    /// <summary>AttachDbFilename values from every user.config of the TrackOfTheDay application folders under %LocalAppData%.</summary>
    private static IEnumerable<string> ReadMovedDatabaseSettings()
    {
        var found = new List<string>();
        try
        {
            foreach (var root in Directory.EnumerateDirectories(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            {
                IEnumerable<string> configs;
                try
                {
                    // A folder that cannot be listed is skipped without stopping the scan of the
                    // others.
                    configs = Directory.EnumerateDirectories(root, "TrackOfTheDay*")
                        .SelectMany(app => Directory.EnumerateFiles(app, "user.config", SearchOption.AllDirectories))
                        .ToList();
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (var config in configs)
                {
                    try
                    {
                        var connection = XDocument.Load(config).Descendants("setting")
                            .FirstOrDefault(s => (string?)s.Attribute("name") == "DatabaseConnectionString")
                            ?.Element("value")?.Value;
                        // Takes the text after AttachDbFilename= up to the next semicolon; a
                        // quoted path containing a semicolon would be cut short.
                        var match = connection is null ? null : Regex.Match(connection, @"AttachDbFilename\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
                        if (match is { Success: true })
                        {
                            // Surrounding spaces and double quotes are removed, so "\"C:\\a.mdf\""
                            // becomes C:\a.mdf.
                            found.Add(match.Groups[1].Value.Trim().Trim('"'));
                        }
                    }
                    catch (Exception)
                    {
                        // Not a readable settings file.
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Several user.config files often name the same database; duplicates are dropped ignoring
        // case.
        return found.Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
