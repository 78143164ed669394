namespace TDDiagnostics.Core.Crossgrade;

/// <summary>
/// Which product a given snapshot belongs to.
/// </summary>
public enum Product
{
    /// <summary>
    /// The numbers are given explicitly so that stored or serialized values keep meaning the same
    /// product even if members are reordered.
    /// </summary>
    TdWpf = 0,
    TdAvalonia = 1,
    GsrWpf = 2,
    GsrAvalonia = 3,
}

/// <summary>
/// Which parts to carry over in a cross-grade.
/// </summary>
[System.Flags]
public enum CrossParts
{
    /// <summary>
    /// Each part is its own bit, so parts can be combined with OR, and All must be updated whenever
    /// a part is added.
    /// </summary>
    None = 0,
    TracksAndRoutes = 1 << 0,
    Pois = 1 << 1,
    Workspace = 1 << 2,
    Settings = 1 << 3,
    Extras = 1 << 4,
    All = TracksAndRoutes | Pois | Workspace | Settings | Extras,
}
