namespace TDDiagnostics.Core.Cloud;

/// <summary>
/// A place where TrackDirector data can live, whether local or in the remote cloud account.
/// </summary>
public enum Place
{
    /// <summary>TD's main database.</summary>
    TdDatabase,

    /// <summary>TD's GSR archive database.</summary>
    GsrArchive,

    /// <summary>TD's workspace folder.</summary>
    Workspace,

    /// <summary>TD cloud account — Mine area.</summary>
    CloudMine,

    /// <summary>TD cloud account — Archived area.</summary>
    CloudArchived,

    /// <summary>TD cloud account — Shared-with-me area.</summary>
    CloudSharedWithMe,

    /// <summary>TD cloud account — My-shared area.</summary>
    CloudMyShared,

    /// <summary>TD cloud account — Collaboration area.</summary>
    CloudCollaboration,

    /// <summary>TD cloud account — version-trash area.</summary>
    CloudVersionTrash,
}
