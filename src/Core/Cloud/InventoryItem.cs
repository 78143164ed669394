using System.Globalization;
using System.IO;

namespace TDDiagnostics.Core.Cloud;

/// <summary>
/// Ein einzelner Eintrag im Daten-Inventar — eine Trainingseinheit, eine Route, ein POI,
/// ganz gleich wo er liegt. Ein einziges Objekt für alle Orte macht alle Ansichten
/// vergleichbar und erspart sämtliche Typzweige im Anzeigecode.
/// </summary>
public sealed class InventoryItem
{
    public required string Kind { get; init; }
    public required string Name { get; init; }
    public required Place Place { get; init; }

    /// <summary>Herkunftsangabe je Ort: Echtpfad, WatchId, PDA-Kennung oder Besitzername.</summary>
    public string? Origin { get; init; }

    /// <summary>Erstellt: Watch-Aktivität, Datei-Erstelldatum oder Cloud-Anlage.</summary>
    public DateTime? Created { get; init; }

    /// <summary>Geändert: letzter Sync bzw. Datei-Änderungsdatum.</summary>
    public DateTime? Modified { get; init; }

    /// <summary>Startzeitpunkt der Einheit — für Einheiten in der Gruppe am ehesten sprechend.</summary>
    public DateTime? RideStart { get; init; }

    public double? DistanceKm { get; init; }
    public string? HashTags { get; init; }

    /// <summary>Zusatz je Ort (z. B. „Alben: …", „Rückmeldung liegt vor").</summary>
    public string? Detail { get; init; }

    /// <summary>Datei bzw. Sync-Protokoll, falls eine existiert.</summary>
    public string? Path { get; init; }

    /// <summary>Cloud-Ursprung des Eintrags — treibt Download.</summary>
    public CloudItem? Cloud { get; init; }

    /// <summary>
    /// Sorting and the date column use the modification time, falling back to creation; both
    /// missing shows a dash.
    /// </summary>
    public DateTime? When => Modified ?? Created;

    /// <summary>
    /// Place and Kind names form the localization key, so renaming an enum value or kind string
    /// requires a matching text entry.
    /// </summary>
    public string PlaceText => L.T("I.Place." + Place);
    public string KindText => L.T("I.Kind." + Kind);
    public string DateText => When?.ToString("d", CultureInfo.CurrentCulture) ?? "–";
    /// <summary>
    /// Zero, negative or missing distances show no text, so the subtitle omits that part entirely.
    /// </summary>
    public string DistanceText => DistanceKm is > 0 ? DistanceKm.Value.ToString("N0", CultureInfo.CurrentCulture) + " km" : string.Empty;

    /// <summary>Zeilentext in der Ergebnisliste.</summary>
    public string Subtitle => string.Join(" · ",
        new[] { KindText, PlaceText, Origin, Detail, DateText, DistanceText }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Every area not listed, including Mine, maps to the own cloud place, so a newly added area
    /// would show up there until mapped.
    /// </summary>
    public static Place PlaceOf(CloudArea area) => area switch
    {
        CloudArea.Archived => Place.CloudArchived,
        CloudArea.SharedWithMe => Place.CloudSharedWithMe,
        CloudArea.MyShared => Place.CloudMyShared,
        CloudArea.Collaboration => Place.CloudCollaboration,
        CloudArea.VersionTrash => Place.CloudVersionTrash,
        _ => Place.CloudMine
    };
}
