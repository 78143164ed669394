using System.Globalization;
using TDDiagnostics.Core.Crossgrade;

namespace TDDiagnostics.Core.Cloud;

/// <summary>
/// Gathers the data inventory from every place the tool knows: the TD 8 database, the workspace
/// list, the GSR archive and, once loaded, the cloud account; and filters it for the search.
/// </summary>
public static class Inventory
{
    public static List<InventoryItem> Gather(TdPaths paths, Variant gsr, CloudSnapshot? cloud)
    {
        var items = new List<InventoryItem>();
        if (File.Exists(paths.SqliteDatabase)) items.AddRange(FromDatabase(paths));
        foreach (var file in Workspace.ReadFilenames(Workspace.FileOf(paths)).Where(File.Exists))
            items.AddRange(FromGpx(file, Place.Workspace, file));
        if (Directory.Exists(gsr.ArchiveRoot))
        {
            foreach (var file in Directory.EnumerateFiles(gsr.ArchiveRoot, "*.gpx", SearchOption.AllDirectories))
                items.AddRange(FromGpx(file, Place.GsrArchive, Path.GetRelativePath(gsr.ArchiveRoot, file)));
        }
        foreach (var item in cloud?.Items ?? [])
        {
            items.Add(new InventoryItem
            {
                Kind = item.Type, Name = item.Name, Place = InventoryItem.PlaceOf(item.Area), Detail = item.Detail,
                Created = item.CreatedAt, Modified = item.EditedAt, DistanceKm = item.DistanceKm, HashTags = item.HashTags,
                Cloud = item,
            });
        }
        return items;
    }

    /// <summary>The rows of the record tables; Path is the attached file where it lies in DatabaseFiles.</summary>
    private static IEnumerable<InventoryItem> FromDatabase(TdPaths paths)
    {
        var items = new List<InventoryItem>();
        using var connection = TdSqlite.Open(paths.SqliteDatabase, readOnly: true);
        foreach (var (table, kind) in new[] { ("Tracks", "Track"), ("Routes", "Route"), ("POIs", "POI") })
        {
            if (!TdSqlite.TableExists(connection, table)) continue;
            var columns = TdSqlite.ReadColumns(connection, table);
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{table}\"";
            using var reader = command.ExecuteReader();
            object? Value(string column) =>
                columns.Contains(column) && !reader.IsDBNull(reader.GetOrdinal(column)) ? reader.GetValue(reader.GetOrdinal(column)) : null;
            while (reader.Read())
            {
                var file = PortablePath.FileName(Value("Attachment") as string ?? string.Empty) is { } name
                    ? Path.Combine(paths.FolderOf(table), name) : null;
                items.Add(new InventoryItem
                {
                    Kind = kind, Name = Value("Name")?.ToString() ?? "?", Place = Place.TdDatabase,
                    RideStart = Value("Start") switch
                    {
                        DateTime date => date,
                        string text when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) => date,
                        _ => null,
                    },
                    DistanceKm = Value("Distance") is { } km ? Convert.ToDouble(km, CultureInfo.InvariantCulture) : null,
                    HashTags = Value("HashTags") as string,
                    Path = file is not null && File.Exists(file) ? file : null,
                });
            }
        }
        return items;
    }

    private static IEnumerable<InventoryItem> FromGpx(string file, Place place, string origin)
    {
        var info = new FileInfo(file);
        return GpxTools.Read(file).Select(gpx => new InventoryItem
        {
            Kind = gpx.Kind, Name = gpx.Name, Place = place, Origin = origin, Path = file,
            Created = info.CreationTime, Modified = info.LastWriteTime, RideStart = gpx.Start?.ToLocalTime(), DistanceKm = gpx.DistanceKm,
        });
    }

    /// <summary>
    /// The items of the given places whose name, hashtags, origin or detail hold the query,
    /// ignoring case; an empty query lets every item of those places through.
    /// </summary>
    public static List<InventoryItem> Search(IEnumerable<InventoryItem> items, string? query, IReadOnlySet<Place> places)
    {
        var text = query?.Trim() ?? string.Empty;
        return items.Where(i => places.Contains(i.Place) && (text.Length == 0 ||
            new[] { i.Name, i.HashTags, i.Origin, i.Detail }.Any(s => s?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)))
            .ToList();
    }
}

/// <summary>The figures the Statistics tab shows, counted from the inventory.</summary>
public sealed class InventoryStats
{
    public const int RecentDays = 30;

    public int Tracks { get; private init; }
    public int Routes { get; private init; }
    public int Pois { get; private init; }
    public double TrackKm { get; private init; }

    /// <summary>What is dated within the last <see cref="RecentDays" /> days.</summary>
    public int NewTracks { get; private init; }
    public int NewRoutes { get; private init; }
    public int NewPois { get; private init; }
    public double NewTrackKm { get; private init; }

    /// <summary>Items per place, for the places that hold any, in Place order.</summary>
    public List<(Place Place, int Count)> PerPlace { get; private init; } = [];

    /// <summary>Ride starts per weekday (row 0 = the first day of the week) and hour.</summary>
    public int[,] WeekdayHour { get; private init; } = new int[7, 24];

    /// <summary>The first day of each of the last twelve months, oldest first.</summary>
    public DateTime[] Months { get; private init; } = [];

    /// <summary>Items per kind and month, parallel to Months.</summary>
    public Dictionary<string, double[]> PerMonth { get; private init; } = [];

    public List<InventoryItem> Longest { get; private init; } = [];
    public List<(string Tag, int Count)> TopHashTags { get; private init; } = [];

    /// <summary>The date an item counts under: its ride start, else when it was created.</summary>
    private static DateTime? Dated(InventoryItem item) => item.RideStart ?? item.Created;

    public static InventoryStats Of(IReadOnlyCollection<InventoryItem> items, DateTime now, DayOfWeek firstDay)
    {
        var recent = items.Where(i => Dated(i) is { } d && d > now.AddDays(-RecentDays) && d <= now).ToList();
        var heat = new int[7, 24];
        foreach (var start in items.Select(i => i.RideStart).OfType<DateTime>())
            heat[((int)start.DayOfWeek - (int)firstDay + 7) % 7, start.Hour]++;
        var thisMonth = new DateTime(now.Year, now.Month, 1);
        var months = Enumerable.Range(0, 12).Select(n => thisMonth.AddMonths(n - 11)).ToArray();
        var perMonth = new[] { "Track", "Route", "POI" }.ToDictionary(kind => kind, kind =>
            months.Select(m => (double)items.Count(i => i.Kind == kind && Dated(i) is { } d && d.Year == m.Year && d.Month == m.Month)).ToArray());
        return new InventoryStats
        {
            Tracks = items.Count(i => i.Kind == "Track"),
            Routes = items.Count(i => i.Kind == "Route"),
            Pois = items.Count(i => i.Kind == "POI"),
            TrackKm = items.Where(i => i.Kind == "Track").Sum(i => i.DistanceKm ?? 0),
            NewTracks = recent.Count(i => i.Kind == "Track"),
            NewRoutes = recent.Count(i => i.Kind == "Route"),
            NewPois = recent.Count(i => i.Kind == "POI"),
            NewTrackKm = recent.Where(i => i.Kind == "Track").Sum(i => i.DistanceKm ?? 0),
            PerPlace = items.GroupBy(i => i.Place).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList(),
            WeekdayHour = heat,
            Months = months,
            PerMonth = perMonth,
            Longest = items.Where(i => i.DistanceKm > 0).OrderByDescending(i => i.DistanceKm).Take(5).ToList(),
            TopHashTags = items.SelectMany(i => (i.HashTags ?? string.Empty).Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .GroupBy(tag => tag, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.First(), g.Count()))
                .OrderByDescending(t => t.Item2).ThenBy(t => t.Item1, StringComparer.OrdinalIgnoreCase)
                .Take(5).ToList(),
        };
    }
}
