namespace TDDiagnostics.Core;

/// <summary>
/// A finding shown to the user; Repair is null when no automatic repair is offered.
/// </summary>
public sealed record Finding(Severity Severity, string Title, string Detail, RepairKind? Repair = null)
{
    /// <summary>The repair as shown on the button, language-dependent.</summary>
    public string RepairLabel => Repair switch
    {
        RepairKind.RemoveMigrationLeftovers => L.T("Repair.RemoveMigrationLeftovers"),
        RepairKind.RemoveUninitializedDatabase => L.T("Repair.RemoveUninitializedDatabase"),
        RepairKind.RemigrateFromLocalDb => L.T("Repair.RemigrateFromLocalDb"),
        RepairKind.RestartLocalDb => L.T("Repair.RestartLocalDb"),
        RepairKind.RelinkFiles => L.T("Repair.RelinkFiles"),
        _ => string.Empty,
    };

    public bool HasRepair => Repair != null;
}

/// <summary>
/// One table row whose attached file is in the given state, with the path it can be restored from
/// where one is known.
/// </summary>
public sealed record FileIssue(string Table, long Id, string Name, string Attachment, FileState State, string? SourcePath);
