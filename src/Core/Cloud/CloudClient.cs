/*
 * Collects a user's cloud inventory into a CloudSnapshot from two services and downloads single
 * entries as GPX text. FetchAsync first asks the portal for the license status and the full
 * listing, mapping each group to CloudItems tagged with a CloudArea. It then adds own tracks and
 * routes from the legacy REST interface that the portal did not already deliver. Transport,
 * timeout and parse failures along the way become warnings on the snapshot, so a partial result is
 * still returned. DownloadGpxAsync tries the portal GPX endpoint first and, for own or self-shared
 * entries, falls back to a REST call that yields a SAS address, which is then fetched directly.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TDDiagnostics.Core.Cloud;

/// <summary>
/// Holt den vollständigen Cloud-Bestand — ein HTTP, zwei Adressen: die kompletten Portal-REST-
/// Endpunkte (was der Nutzer im Portal sieht: eigene, archivierte, geteilte, Kooperationen, Versions-
/// Papierkorb) und daneben die alte REST-Schnittstelle (GetMyTracks/GetMyRoutes), die ausschließlich
/// kurzlebige SAS-Adressen zum Laden liefert.
/// </summary>
public sealed class CloudClient
{
    /// <summary>
    /// Used whenever no HttpClient is injected, so every such CloudClient shares one instance and
    /// its 90-second timeout.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(90) };
    public const string RestBase = "https://rest.cloud.example/";
    public const string PortalBase = "https://portal.cloud.example/";
    /// <summary>
    /// Action codes sent in the REST request body; 11 and 12 list items, 5 and 6 return SAS
    /// addresses for one item.
    /// </summary>
    private const int GetSasUriDownloadTrack = 5;
    private const int GetSasUriDownloadRoute = 6;
    private const int GetMyTracks = 11;
    private const int GetMyRoutes = 12;
    /// <summary>
    /// Property names are sent exactly as declared, nulls are left out when writing (so list
    /// requests carry no ItemId), and response names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    private readonly FoundLicense license;
    private readonly HttpClient http;
    private readonly string restBase;
    private readonly string portalBase;

    /// <summary>
    /// Both base addresses are joined to relative paths by plain string concatenation, so a custom
    /// base must end with a slash.
    /// </summary>
    public CloudClient(FoundLicense license, HttpClient? http = null,
        string restBase = RestBase, string portalBase = PortalBase)
    {
        this.license = license;
        this.http = http ?? SharedHttp;
        this.restBase = restBase;
        this.portalBase = portalBase;
    }

    /// <summary>Holt den gesamten Bestand; teilweise gelingt, Ausfälle landen als Warnung.</summary>
    public async Task<CloudSnapshot> FetchAsync(Action<string>? progress = null, CancellationToken ct = default)
    {
        // Seeded from the license; FetchPortalAsync overwrites it only while it is still null.
        var snapshot = new CloudSnapshot { ExpiresOn = license.ExpiresOn };
        progress?.Invoke(L.T("C.P.Status"));
        // A portal that cannot be reached or answers unreadably costs a warning, not the legacy
        // listing below.
        try { await FetchPortalAsync(snapshot, ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { snapshot.Warnings.Add(L.T("C.W.Portal", ex.Message)); }

        // Eigene Tracks/Routen zusätzlich über die alte REST-Schnittstelle: sie liefert die
        // Beschreibung unmittelbar nach dem Anlegen und die SAS-Adressen zum Laden.
        progress?.Invoke(L.T("C.P.Mine"));
        // Ids already delivered by the portal, compared case-insensitively, so the legacy listing
        // adds only entries the portal lacked.
        var seen = snapshot.Items.Select(i => i.ItemId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (action, type) in new[] { (GetMyTracks, "Track"), (GetMyRoutes, "Route") })
        {
            var res = await PostRestAsync(action, null, ct);
            // A failed or unreadable response ends the whole loop, so a failure on the track
            // listing also skips the route listing.
            if (res == null) { snapshot.Warnings.Add(L.T("C.W.Rest")); break; }
            if (!string.IsNullOrEmpty(res.Error)) { snapshot.Warnings.Add(L.T("C.W.RestError", res.Error)); break; }
            // The same response type serves both actions; only the array matching the requested
            // type is read, and a missing array counts as empty.
            var infos = (type == "Track" ? res.TrackInfos : res.RouteInfos) ?? Array.Empty<RestItemInfo>();
            foreach (var info in infos)
            {
                // Entries without an id are dropped, and Add also skips ids repeated within the
                // legacy listing itself.
                if (info.ItemId == null || !seen.Add(info.ItemId)) continue;
                // Legacy entries always land in CloudArea.Mine, and a missing name falls back to
                // the id.
                snapshot.Items.Add(new CloudItem
                {
                    ItemId = info.ItemId, Type = type, Name = info.Name ?? info.ItemId,
                    Description = info.Description, HashTags = info.HashTags,
                    CreatedAt = ParseDate(info.CreatedAt), DistanceKm = info.Distance, DurationHours = info.Duration,
                    IsPrivate = info.IsPrivate, Area = CloudArea.Mine
                });
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Ruft einen Eintrag als GPX-Text ab: zuerst das Portal (dort der komplette Bestand),
    /// dann — für eigene Einträge — die alte REST-Schnittstelle.
    /// </summary>
    public async Task<string?> DownloadGpxAsync(CloudItem item, CancellationToken ct = default)
    {
        // Only the portal attempt is guarded here; exceptions from the SAS request further down
        // reach the caller.
        try
        {
            // A non-success status from the portal falls through to the legacy path just like a
            // transport error or a timeout does.
            using var req = PortalRequest("api/tdd/gpx/" + Uri.EscapeDataString(item.ItemId));
            using var resp = await http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        // Only own and self-shared entries have a legacy download path; entries from any other
        // area get null once the portal fails.
        if (item.Area != CloudArea.Mine && item.Area != CloudArea.MyShared) return null;
        var res = await PostRestAsync(item.Type == "Track" ? GetSasUriDownloadTrack : GetSasUriDownloadRoute, item.ItemId, ct);
        // Only the first returned info is used; a missing response, array or address all end in
        // null.
        var sas = (item.Type == "Track" ? res?.TrackInfos : res?.RouteInfos)?.FirstOrDefault()?.SasUri;
        if (string.IsNullOrEmpty(sas)) return null;
        using var get = new HttpRequestMessage(HttpMethod.Get, sas);
        get.Headers.Add("x-ms-version", "2021-08-06");
        using var file = await http.SendAsync(get, ct);
        return file.IsSuccessStatusCode ? await file.Content.ReadAsStringAsync(ct) : null;
    }

    private HttpRequestMessage PortalRequest(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, portalBase + path);
        // Every portal request authenticates with the raw license key in this header, while REST
        // requests use the license's Sha1 value instead.
        req.Headers.Add("X-License-Key", license.Key);
        return req;
    }

    /// <summary>Befragt die Portal-REST-Endpunkte: zuerst den Lizenzstatus, dann den gesamten Bestand.</summary>
    private async Task FetchPortalAsync(CloudSnapshot snapshot, CancellationToken ct)
    {
        // Lizenz-Check: sie ist ohnehin schon geprüft, die Antwort gibt den Ablauf genauer wieder.
        using (var statusReq = PortalRequest("api/tdd/status"))
        using (var statusResp = await http.SendAsync(statusReq, ct))
        {
            // A rejected key stops the portal part before the listing is requested, but FetchAsync
            // still runs the legacy listing afterwards.
            if (statusResp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            { snapshot.Warnings.Add(L.T("C.W.Key")); return; }
            if (!statusResp.IsSuccessStatusCode)
            { snapshot.Warnings.Add(L.T("C.W.PortalStatus", (int)statusResp.StatusCode)); return; }
            var status = await statusResp.Content.ReadFromJsonAsync<PortalStatus>(Json, ct);
            // Remaining days count from the local current time: with RemainingDays 30 the expiry
            // becomes now plus 30 days, and only when the license gave no date.
            if (status?.License?.RemainingDays.HasValue == true && snapshot.ExpiresOn == null)
                snapshot.ExpiresOn = DateTime.Now.AddDays(status.License.RemainingDays.Value);
        }

        PortalItems? items;
        using (var allReq = PortalRequest("api/tdd/all"))
        using (var allResp = await http.SendAsync(allReq, ct))
        {
            if (!allResp.IsSuccessStatusCode)
            { snapshot.Warnings.Add(L.T("C.W.PortalStatus", (int)allResp.StatusCode)); return; }
            items = await allResp.Content.ReadFromJsonAsync<PortalItems>(Json, ct);
        }
        // An empty or null JSON body adds nothing and raises no warning.
        if (items == null) return;

        Add(snapshot, items.Mine, CloudArea.Mine, null);
        Add(snapshot, items.Archived, CloudArea.Archived, i => i.ArchiveFolder);
        Add(snapshot, items.SharedWithMe, CloudArea.SharedWithMe, i => i.OwnerName);
        // Visibility 2 is labelled with the public text; any other value, including null, gets the
        // friends text.
        Add(snapshot, items.MyShared, CloudArea.MyShared,
            i => i.Visibility == 2 ? L.T("C.Public") : L.T("C.Friends"));
        // Collaborations without an inner item are skipped; collaborator names become one string,
        // so ["A", "B"] turns into "A, B".
        foreach (var collab in items.Collaborations ?? new())
        {
            if (collab.Item == null) continue;
            var it = ToItem(collab.Item, CloudArea.Collaboration);
            it.Role = collab.Role;
            it.Collaborators = string.Join(", ", collab.Collaborators ?? new());
            it.VersionCount = collab.VersionCount;
            snapshot.Items.Add(it);
        }
        // Trashed versions are always shown as tracks, dated by deletion time where present and
        // otherwise by creation time.
        foreach (var v in items.VersionTrash ?? new())
        {
            snapshot.Items.Add(new CloudItem
            {
                ItemId = v.VersionItemId ?? string.Empty,
                Type = "Track",
                Name = v.BaseName ?? v.VersionItemId ?? "?",
                Detail = L.T("C.VersionDetail", v.VersionNumber, v.EditorName ?? "?"),
                CreatedAt = v.DeletedAt ?? v.CreatedAt,
                Area = CloudArea.VersionTrash
            });
        }
    }

    /// <summary>
    /// Maps one portal group into the snapshot; a null list adds nothing, and a null detail
    /// selector leaves Detail null.
    /// </summary>
    private static void Add(CloudSnapshot snapshot, List<PortalItem>? items, CloudArea area,
        Func<PortalItem, string?>? detail)
    {
        foreach (var portal in items ?? new List<PortalItem>())
        {
            var item = ToItem(portal, area);
            item.Detail = detail?.Invoke(portal);
            snapshot.Items.Add(item);
        }
    }

    /// <summary>
    /// Any type other than "Track" or "POI", null included, is treated as "Route". Only Visibility
    /// 0 marks an item private, so a null visibility counts as not private. Creation time falls
    /// back to the archive time.
    /// </summary>
    private static CloudItem ToItem(PortalItem portal, CloudArea area) => new()
    {
        ItemId = portal.ItemId ?? string.Empty,
        Type = portal.Type == "Track" || portal.Type == "POI" ? portal.Type : "Route",
        Name = portal.Name ?? portal.ItemId ?? "?",
        Description = portal.Description,
        HashTags = portal.HashTags,
        CreatedAt = portal.CreatedAt ?? portal.ArchivedAt,
        EditedAt = portal.EditedAt,
        DistanceKm = portal.DistanceKm,
        DurationHours = portal.DurationHours,
        Country = portal.Country,
        IsPrivate = portal.Visibility == 0,
        Area = area
    };

    /// <summary>
    /// Returns null for a non-success status and for transport, timeout or JSON failures, so
    /// callers see every failure as a null result.
    /// </summary>
    private async Task<RestResponse?> PostRestAsync(int action, string? itemId, CancellationToken ct)
    {
        try
        {
            var body = JsonSerializer.Serialize(new RestRequest { Action = action, Key = license.Sha1, ItemId = itemId }, Json);
            using var resp = await http.PostAsJsonAsync(restBase + "api/GpxItem/", body, Json, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // The body is read as a string and parsed with the same options, so property names in
            // the response are matched case-insensitively.
            return JsonSerializer.Deserialize<RestResponse>(await resp.Content.ReadAsStringAsync(ct), Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>
    /// The first attempt reads the text as UTC when it has no zone and converts it to local time.
    /// The second accepts German culture formats and returns the value unconverted. Null or
    /// unparsable text yields null.
    /// </summary>
    private static DateTime? ParseDate(string? text)
    {
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
            return utc.ToLocalTime();
        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out var local))
            return local;
        return null;
    }

    /// <summary>
    /// Serialized as the REST body; ItemId is set only for the SAS actions.
    /// </summary>
    private sealed class RestRequest
    {
        public int Action { get; set; }
        public string? Key { get; set; }
        public string? ItemId { get; set; }
    }

    /// <summary>
    /// A non-empty Error makes FetchAsync record a warning and stop reading the legacy listing.
    /// </summary>
    private sealed class RestResponse
    {
        public string? Error { get; set; }
        public RestItemInfo[]? TrackInfos { get; set; }
        public RestItemInfo[]? RouteInfos { get; set; }
    }

    private sealed class RestItemInfo
    {
        public string? ItemId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? HashTags { get; set; }
        public string? CreatedAt { get; set; }
        public string? SasUri { get; set; }
        public double? Distance { get; set; }
        public double? Duration { get; set; }
        /// <summary>
        /// Copied directly into CloudItem.IsPrivate for legacy entries, unlike portal items, whose
        /// privacy comes from Visibility.
        /// </summary>
        public bool IsPrivate { get; set; }
    }

    /// <summary>GET /api/tdd/status — Benutzername und Lizenzdaten.</summary>
    private sealed class PortalStatus
    {
        public string? UserName { get; set; }
        public PortalLicense? License { get; set; }
    }

    private sealed class PortalLicense
    {
        public DateTime? ExpiresOn { get; set; }
        public int? RemainingDays { get; set; }
        public bool? IsValid { get; set; }
    }

    /// <summary>GET /api/tdd/all — der gesamte Bestand.</summary>
    private sealed class PortalItems
    {
        public List<PortalItem>? Mine { get; set; }
        public List<PortalItem>? Archived { get; set; }
        public List<PortalItem>? SharedWithMe { get; set; }
        public List<PortalItem>? MyShared { get; set; }
        public List<PortalCollab>? Collaborations { get; set; }
        public List<PortalVersion>? VersionTrash { get; set; }
    }

    /// <summary>Kompakter Eintrag Tracks/Routen/POI (keine Punkt-Daten).</summary>
    private sealed class PortalItem
    {
        public string? ItemId { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? HashTags { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? EditedAt { get; set; }
        public double? DistanceKm { get; set; }
        public double? DurationHours { get; set; }
        public string? Country { get; set; }
        /// <summary>
        /// Read by ToItem for privacy and by the MyShared detail text; 0 means private and 2
        /// selects the public label.
        /// </summary>
        public int? Visibility { get; set; }
        public string? ArchiveFolder { get; set; }
        public DateTime? ArchivedAt { get; set; }
        public string? OwnerName { get; set; }
    }

    private sealed class PortalCollab
    {
        public PortalItem? Item { get; set; }
        public string? Role { get; set; }
        public List<string>? Collaborators { get; set; }
        /// <summary>
        /// Copied onto collaboration items as their version count.
        /// </summary>
        public int VersionCount { get; set; }
        public DateTime? LastActivity { get; set; }
    }

    /// <summary>Versions-Papierkorb: aus Sicht des Besitzers, kompakt.</summary>
    private sealed class PortalVersion
    {
        public string? VersionItemId { get; set; }
        public string? BaseName { get; set; }
        public string? EditorName { get; set; }
        /// <summary>
        /// Shown in the detail text of trashed versions together with the editor name, or "?" when
        /// the editor is missing.
        /// </summary>
        public int VersionNumber { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
