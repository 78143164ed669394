namespace TDDiagnostics.Core.Cloud;

/// <summary>
/// The areas a TrackDirector cloud account can own.
/// </summary>
public enum CloudArea
{
    /// <summary>Mine — the account owner's own area.</summary>
    Mine,

    /// <summary>Archived area.</summary>
    Archived,

    /// <summary>Shared with me area.</summary>
    SharedWithMe,

    /// <summary>My shared area.</summary>
    MyShared,

    /// <summary>Collaboration area.</summary>
    Collaboration,

    /// <summary>Version trash area.</summary>
    VersionTrash,
}
