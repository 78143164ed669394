/*
 * Collects the outcome of checking an installation (row counts from both databases, flags,
 * findings and per-file issues) and renders it as a localized plain-text report. Callers fill the
 * properties, add to Findings and FileIssues, then call ToReport, which uses Count for each table
 * cell.
 */
using System.Text;

namespace TDDiagnostics.Core;

/// <summary>
/// Results of an analysis of an installation.
/// </summary>
public sealed class AnalysisResult
{
    /// <summary>
    /// Set once when the object is constructed, in local time, so the report shows when the result
    /// was created, not when ToReport runs.
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.Now;
    public required TdPaths Paths { get; init; }

    public string? LegacyMdf { get; set; }
    public Dictionary<string, long>? LegacyCounts { get; set; }
    public Dictionary<string, long>? SqliteCounts { get; set; }

    public bool SqliteInitialized { get; set; }
    public bool TdRunning { get; set; }
    public int Td8OnlyRecords { get; set; }

    public List<Finding> Findings { get; } = new();
    public List<FileIssue> FileIssues { get; } = new();

    /// <summary>
    /// The highest finding severity, which relies on Severity's ordering; with no findings it
    /// returns Ok, which also keeps Max from throwing on an empty list.
    /// </summary>
    public Severity Overall => Findings.Count == 0 ? Severity.Ok : Findings.Max(f => f.Severity);

    public string ToReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine(L.T("Report.Header", typeof(AnalysisResult).Assembly.GetName().Version, Timestamp));
        sb.AppendLine(L.T("Report.Machine", Environment.MachineName,
                          System.Runtime.InteropServices.RuntimeInformation.OSDescription));
        sb.AppendLine(L.T("Report.DataFolder", Paths.DataFolder));
        sb.AppendLine(L.T("Report.Td7Database", LegacyMdf ?? L.T("Report.NotFound")));
        sb.AppendLine();

        sb.AppendLine($"{L.T("Ui.Table"),-16} {"TD7 (LocalDB)",13}   {"TD8 (SQLite)",12}");
        foreach (var t in TdPaths.AllTables)
        {
            sb.AppendLine($"{t,-16} {Count(LegacyCounts, t),13}   {Count(SqliteCounts, t),12}");
        }
        sb.AppendLine();

        foreach (var f in Findings)
        {
            sb.AppendLine($"[{f.Severity}] {f.Title}");
            // Splitting on '\n' and trimming each trailing '\r' makes LF and CRLF details print as
            // the same indented lines.
            foreach (var line in f.Detail.Split('\n'))
            {
                sb.AppendLine("    " + line.TrimEnd('\r'));
            }
        }

        if (FileIssues.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(L.T("Report.FileIssues"));
            foreach (var i in FileIssues)
            {
                sb.AppendLine($"  {i.State,-16} {i.Table} #{i.Id} \"{i.Name}\" – {i.Attachment}"
                              + (i.SourcePath != null ? " → " + L.T("Report.FoundAt", i.SourcePath) : ""));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// A dash marks null counts or a missing table; "N0" groups digits by the current culture, so
    /// 12345 becomes "12,345" under en-US.
    /// </summary>
    public static string Count(Dictionary<string, long>? counts, string table)
        => counts != null && counts.TryGetValue(table, out var n) ? n.ToString("N0") : "–";
}
