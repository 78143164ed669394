namespace TDDiagnostics.Core;

/// <summary>
/// How serious a finding is. The order matters: the overall result is the largest value, and
/// everything up to Info counts as fine.
/// </summary>
public enum Severity
{
    Ok,
    Info,
    Warning,
    Error,
}

/// <summary>The automatic repairs a finding can offer.</summary>
public enum RepairKind
{
    RemoveMigrationLeftovers,
    RemoveUninitializedDatabase,
    RemigrateFromLocalDb,
    RestartLocalDb,
    RelinkFiles,
}

/// <summary>Where the attached file of a database row was found.</summary>
public enum FileState
{
    InPlace,
    InLegacyArchive,
    FoundElsewhere,
    Missing,
}

/// <summary>The parts a backup can hold; one bit each, so they combine.</summary>
[Flags]
public enum BackupParts
{
    None = 0,
    Td7Database = 1 << 0,
    Td7Portable = 1 << 1,
    Documents = 1 << 2,
    LargeData = 1 << 3,
    WindowsSettings = 1 << 4,
}
