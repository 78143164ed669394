using System.Globalization;
using System.Xml.Linq;

namespace TDDiagnostics.Core.Crossgrade;

/// <summary>One recorded track or planned route inside a GPX file.</summary>
public sealed class GpxItem
{
    public required string Kind { get; init; }       // Track | Route
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required XElement Element { get; init; }  // <trk> or <rte>
    public XNamespace Namespace { get; init; } = XNamespace.None;

    public int PointCount { get; set; }
    public double DistanceKm { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public double? ElevationMax { get; set; }
    public double ElevationUp { get; set; }
    public double ElevationDown { get; set; }
    public (double Latitude, double Longitude)? First { get; set; }
    public (double Latitude, double Longitude)? Last { get; set; }

    /// <summary>What makes two items identical: name, distance, point count and —
    /// whenever tracks carry times — start and end instants, first and last
    /// waypoint.</summary>
    public string Identifier
    {
        get
        {
            // Distance is rounded to two decimals and all numbers use invariant culture, so name
            // Loop, 12.3456 km and 200 points start the key as Loop|12.35|200.
            var parts = new List<string> { Name, Math.Round(DistanceKm, 2).ToString(CultureInfo.InvariantCulture), PointCount.ToString(CultureInfo.InvariantCulture) };
            // Times and end coordinates are appended only when both values of a pair are present,
            // so items lacking them compare on fewer parts.
            if (Start is { } s && End is { } e)
            {
                parts.Add(s.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                parts.Add(e.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            }
            if (First is { } f && Last is { } l)
            {
                parts.Add(Coordinate(f));
                parts.Add(Coordinate(l));
            }
            return string.Join("|", parts);
        }
    }

    /// <summary>
    /// Seven fixed decimals in invariant culture give the same text for a coordinate on every
    /// machine.
    /// </summary>
    private static string Coordinate((double Lat, double Lon) p) => p.Lat.ToString("F7", CultureInfo.InvariantCulture) + "," + p.Lon.ToString("F7", CultureInfo.InvariantCulture);

    /// <summary>The item as a stand-alone GPX document.</summary>
    public XDocument ToDocument()
    {
        // new XElement(Element) makes a deep copy, so the original element stays in its source
        // document.
        var gpx = new XElement(Namespace + "gpx",
            new XAttribute("version", "1.1"),
            new XAttribute("creator", "TD-Diagnostics"),
            new XElement(Element));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), gpx);
    }
}

public static class GpxTools
{
    /// <summary>Reads every track and route of a GPX document.</summary>
    public static List<GpxItem> Read(string file)
    {
        var items = new List<GpxItem>();
        XDocument document;
        // A file that fails to load, or whose root is not gpx, yields an empty list instead of an
        // exception.
        try { document = XDocument.Load(file); } catch (Exception) { return items; }
        if (document.Root == null || document.Root.Name.LocalName != "gpx") return items;
        XNamespace ns = document.Root.Name.Namespace;
        string fallback = Path.GetFileNameWithoutExtension(file);

        var tracks = document.Root.Elements().Where(e => e.Name.LocalName == "trk").ToList();
        var routes = document.Root.Elements().Where(e => e.Name.LocalName == "rte").ToList();
        int n = 0;
        // Tracks are numbered before routes; n counts every node, including ones later dropped for
        // having no points.
        foreach (var node in tracks.Concat(routes))
        {
            n++;
            bool isTrack = node.Name.LocalName == "trk";
            var name = Child(node, "name");
            // An unnamed item takes the file name, numbered only when the file holds more than one
            // track or route; ride.gpx with two unnamed tracks gives ride (1) and ride (2).
            var item = new GpxItem
            {
                Kind = isTrack ? "Track" : "Route",
                Name = !string.IsNullOrWhiteSpace(name) ? name! : (tracks.Count + routes.Count > 1 ? $"{fallback} ({n})" : fallback),
                Description = Child(node, "desc"),
                Element = node,
                Namespace = ns
            };
            // Track points are gathered across all segments in order, so distance is also summed
            // across the gaps between segments.
            var points = isTrack
                ? node.Elements().Where(e => e.Name.LocalName == "trkseg").SelectMany(s => s.Elements().Where(p => p.Name.LocalName == "trkpt"))
                : node.Elements().Where(e => e.Name.LocalName == "rtept");
            Measure(item, points.ToList());
            // Items without any point whose coordinates parse are dropped.
            if (item.PointCount > 0) items.Add(item);
        }
        return items;
    }

    private static void Measure(GpxItem item, List<XElement> points)
    {
        (double Lat, double Lon)? prev = null;
        double? prevEle = null;
        foreach (var p in points)
        {
            // Points without parseable lat and lon are skipped entirely, including their elevation
            // and time.
            if (!TryCoordinate(p, out var lat, out var lon)) continue;
            item.PointCount++;
            item.First ??= (lat, lon);
            item.Last = (lat, lon);
            if (prev is { } q) item.DistanceKm += Haversine(q, (lat, lon));
            prev = (lat, lon);

            if (double.TryParse(Child(p, "ele"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ele))
            {
                // The first elevation seeds the maximum through the null fallback.
                item.ElevationMax = Math.Max(item.ElevationMax ?? ele, ele);
                if (prevEle is { } pe)
                {
                    var d = ele - pe;
                    // Rises add to ElevationUp and drops add their size to ElevationDown, so 100
                    // then 90 adds 10 down. The comparison is with the last point that had an ele,
                    // so points without one are bridged.
                    if (d > 0) item.ElevationUp += d; else item.ElevationDown -= d;
                }
                prevEle = ele;
            }
            // Times are read as UTC; Start keeps the first parsed time and End the last, in
            // document order rather than sorted.
            if (DateTime.TryParse(Child(p, "time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
            {
                item.Start ??= time;
                item.End = time;
            }
        }
    }

    private static bool TryCoordinate(XElement point, out double lat, out double lon)
    {
        // lon must be assigned here because the && skips the second parse when lat fails.
        lon = 0;
        return double.TryParse((string?)point.Attribute("lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
               double.TryParse((string?)point.Attribute("lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
    }

    private static string? Child(XElement element, string localName) =>
        element.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    /// <summary>Great-circle distance in kilometres.</summary>
    public static double Haversine((double Lat, double Lon) a, (double Lat, double Lon) b)
    {
        double Rad(double f) => f * Math.PI / 180.0;
        var dLat = Rad(b.Lat - a.Lat);
        var dLon = Rad(b.Lon - a.Lon);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // sqrt(h) is clamped to 1 because rounding can push it slightly above, which would make
        // Asin return NaN.
        return 12742.0176 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
    }

    /// <summary>POIs as a GPX file of waypoints — coordinates, elevation, name,
    /// description, link and type.</summary>
    public static XDocument WaypointDocument(IEnumerable<CrossPoi> pois)
    {
        XNamespace ns = "http://www.topografix.com/GPX/1/1";
        var gpx = new XElement(ns + "gpx", new XAttribute("version", "1.1"), new XAttribute("creator", "TD-Diagnostics"));
        foreach (var p in pois)
        {
            var el = new XElement(ns + "wpt",
                new XAttribute("lat", p.Latitude.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("lon", p.Longitude.ToString("R", CultureInfo.InvariantCulture)));
            if (p.Elevation is { } ele) el.Add(new XElement(ns + "ele", ele.ToString("R", CultureInfo.InvariantCulture)));
            el.Add(new XElement(ns + "name", p.Name));
            // Description, address and phone are joined by newlines into desc, skipping blank
            // ones; desc is omitted when all are blank.
            var desc = string.Join("\n", new[] { p.Description, p.Address, p.Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (desc.Length > 0) el.Add(new XElement(ns + "desc", desc));
            if (!string.IsNullOrWhiteSpace(p.WebSite)) el.Add(new XElement(ns + "link", new XAttribute("href", p.WebSite!)));
            // The GPX type takes the POI's Category, not its Type property.
            if (!string.IsNullOrWhiteSpace(p.Category)) el.Add(new XElement(ns + "type", p.Category));
            gpx.Add(el);
        }
        return new XDocument(new XDeclaration("1.0", "utf-8", null), gpx);
    }

    public static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // Names that are empty after cleaning become gpx, and longer ones are cut to 80
        // characters; a/b:c. becomes a_b_c.
        return safe.Length == 0 ? "gpx" : (safe.Length > 80 ? safe[..80] : safe);
    }
}
