namespace TDDiagnostics.Core.Cloud;

/// <summary>One track, route or POI of the TD cloud account, in one of its areas.</summary>
public sealed class CloudItem
{
    public string ItemId { get; set; } = string.Empty;

    /// <summary>Track, Route or POI.</summary>
    public string Type { get; set; } = "Track";
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? HashTags { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? EditedAt { get; set; }
    public double? DistanceKm { get; set; }
    public double? DurationHours { get; set; }
    public string? Country { get; set; }
    public bool IsPrivate { get; set; }
    public CloudArea Area { get; set; }

    /// <summary>What the area adds: archive folder, owner, visibility or version.</summary>
    public string? Detail { get; set; }

    /// <summary>Collaborations only: the own role, the other members and the number of versions.</summary>
    public string? Role { get; set; }
    public string? Collaborators { get; set; }
    public int VersionCount { get; set; }
}

/// <summary>What one read of the cloud account found.</summary>
public sealed class CloudSnapshot
{
    public DateTime? ExpiresOn { get; set; }
    public List<CloudItem> Items { get; } = [];

    /// <summary>What could not be read, as texts for the user.</summary>
    public List<string> Warnings { get; } = [];
}
