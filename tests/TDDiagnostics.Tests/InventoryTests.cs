/*
 * Checks gathering, counting and searching of inventory items. The Gather test gives a temp TD
 * install, a workspace file, a GSR archive and a cloud snapshot known items and checks their order
 * and fields. The Stats and Search tests skip gathering, feed items built with the Item helper,
 * and compare the results with values worked out by hand.
 */
using System.Text.Json;
using TDDiagnostics.Core;
using TDDiagnostics.Core.Cloud;
using TDDiagnostics.Core.Crossgrade;

namespace TDDiagnostics.Tests;

/// <summary>Gathering, counting and searching the inventory that the Search and Statistics tabs show.</summary>
public sealed class InventoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly TempInstall install = new();

    public void Dispose() => install.Dispose();

    [Fact]
    public void Gather_finds_each_item_once_with_its_place_kind_distance_and_start()
    {
        var paths = install.Paths;
        TempInstall.CreateDatabase(paths.SqliteDatabase);
        TempInstall.AddRow(paths.SqliteDatabase, "Tracks", "Db ride", "ride.gpx");
        TempInstall.AddRow(paths.SqliteDatabase, "Routes", "Db route", "plan.gpx");
        TempInstall.AddRow(paths.SqliteDatabase, "POIs", "Db cafe", null);
        using (var connection = TdSqlite.Open(paths.SqliteDatabase, readOnly: false))
            TempInstall.Execute(connection, "UPDATE \"Tracks\" SET \"Start\" = '2024-05-04 08:00:00', \"Distance\" = 42.5, \"HashTags\" = '#alps'");
        // The ride's GPX sits in the Tracks folder, so its Path resolves; plan.gpx is never
        // written, hence the route's null Path.
        TempInstall.WriteGpx(Path.Combine(paths.FolderOf("Tracks"), "ride.gpx"));
        var outside = Path.Combine(install.Root, "outside", "open.gpx");
        TempInstall.WriteGpx(outside, "Open file");
        Directory.CreateDirectory(Path.GetDirectoryName(Workspace.FileOf(paths))!);
        // A GPX outside the data folder, listed in the workspace file, becomes a Workspace item
        // named from its GPX.
        File.WriteAllText(Workspace.FileOf(paths), JsonSerializer.Serialize(new[] { new { Filename = outside } }));
        var gsr = new Variant(Product.GsrAvalonia, new Folders(Path.Combine(install.Root, "Documents"), install.Root, install.Root));
        TempInstall.WriteGpx(Path.Combine(gsr.ArchiveRoot, "2023", "old.gpx"), "Archived");
        var snapshot = new CloudSnapshot();
        snapshot.Items.Add(new CloudItem { ItemId = "c1", Type = "Route", Name = "Cloud plan", Area = CloudArea.Archived });

        var items = Inventory.Gather(paths, gsr, snapshot);

        // The order is the database rows by table, then the workspace, the GSR archive and the
        // cloud.
        Assert.Equal(["Db ride", "Db route", "Db cafe", "Open file", "Archived", "Cloud plan"], items.Select(i => i.Name));
        var ride = items[0];
        Assert.Equal((Place.TdDatabase, "Track", 42.5, new DateTime(2024, 5, 4, 8, 0, 0)), (ride.Place, ride.Kind, ride.DistanceKm!.Value, ride.RideStart!.Value));
        Assert.Equal(Path.Combine(paths.FolderOf("Tracks"), "ride.gpx"), ride.Path);
        Assert.Null(items[1].Path);
        Assert.Equal(("POI", Place.Workspace, Place.GsrArchive), (items[2].Kind, items[3].Place, items[4].Place));
        Assert.Equal(Path.Combine("2023", "old.gpx"), items[4].Origin);
        // From the two track points, 0.01° of latitude is about 1.11 km and 0.02° of longitude at
        // 48.1° N is about 1.49 km, together about 1.86 km.
        Assert.InRange(items[4].DistanceKm!.Value, 1.5, 2.5);
        Assert.Equal((Place.CloudArchived, "c1"), (items[5].Place, items[5].Cloud!.ItemId));
    }

    private static InventoryItem Item(string kind, string name, Place place = Place.TdDatabase, double? km = null, DateTime? start = null, string? tags = null) =>
        new() { Kind = kind, Name = name, Place = place, DistanceKm = km, RideStart = start, HashTags = tags };

    [Fact]
    public void Stats_count_per_place_weekday_hour_month_and_the_top_five()
    {
        // With this clock, the two June 2024 rides and the May route count as new; the 2023 ride
        // and the undated tracks don't.
        var now = new DateTime(2024, 6, 15, 12, 0, 0);
        var items = new List<InventoryItem>
        {
            Item("Track", "Saturday ride", km: 100, start: new DateTime(2024, 6, 8, 9, 30, 0), tags: "#alps #Pass"),
            Item("Track", "Monday ride", km: 20, start: new DateTime(2024, 6, 10, 17, 0, 0), tags: "#alps"),
            Item("Track", "Old ride", Place.GsrArchive, km: 50, start: new DateTime(2023, 1, 2, 9, 0, 0), tags: "#pass"),
            Item("Route", "Plan", Place.CloudMine, km: 300, start: new DateTime(2024, 5, 20, 10, 0, 0)),
            Item("POI", "Cafe", Place.CloudMine, tags: "#food"),
            Item("Track", "Short", km: 1), Item("Track", "Shorter", km: 0.5), Item("Track", "Tiny", km: 0.1),
        };

        var stats = InventoryStats.Of(items, now, DayOfWeek.Monday);

        // Track km: 100 + 20 + 50 + 1 + 0.5 + 0.1 = 171.6; new km: 100 + 20 = 120.
        Assert.Equal((6, 1, 1, 171.6), (stats.Tracks, stats.Routes, stats.Pois, Math.Round(stats.TrackKm, 1)));
        Assert.Equal((2, 1, 0, 120.0), (stats.NewTracks, stats.NewRoutes, stats.NewPois, stats.NewTrackKm));
        Assert.Equal([(Place.TdDatabase, 5), (Place.GsrArchive, 1), (Place.CloudMine, 2)], stats.PerPlace);
        Assert.Equal(1, stats.WeekdayHour[5, 9]);  // Saturday, with Monday as the first row
        Assert.Equal(1, stats.WeekdayHour[0, 17]);
        Assert.Equal(1, stats.WeekdayHour[0, 9]);  // 2 January 2023 was a Monday
        // Twelve months end with the month of now, so index 11 is June 2024 and index 10 is May
        // 2024, and January 2023 falls outside.
        Assert.Equal(new DateTime(2023, 7, 1), stats.Months[0]);
        Assert.Equal(new DateTime(2024, 6, 1), stats.Months[11]);
        Assert.Equal(2, stats.PerMonth["Track"][11]);
        Assert.Equal(1, stats.PerMonth["Route"][10]);
        // The top five by distance across all kinds are 300, 100, 50, 20 and 1; Shorter, Tiny and
        // the Cafe, which has no distance, drop out.
        Assert.Equal(["Plan", "Saturday ride", "Old ride", "Monday ride", "Short"], stats.Longest.Select(i => i.Name));
        // #Pass and #pass count as one tag, shown as #Pass, reaching 2 like #alps.
        Assert.Equal([("#alps", 2), ("#Pass", 2), ("#food", 1)], stats.TopHashTags);
    }

    [Fact]
    public void Search_matches_part_of_a_name_or_a_hashtag_within_the_chosen_places()
    {
        var items = new[]
        {
            Item("Track", "Alpine Loop", tags: "#pass"), Item("Track", "Lake", Place.Workspace, tags: "#Alps"),
            Item("Route", "Coast", Place.CloudMine),
        };
        var all = Enum.GetValues<Place>().ToHashSet();

        // alp hits Alpine Loop's name and, ignoring case, Lake's tag #Alps.
        Assert.Equal(["Alpine Loop", "Lake"], Inventory.Search(items, "alp", all).Select(i => i.Name));
        Assert.Equal(["Alpine Loop"], Inventory.Search(items, "#PASS", all).Select(i => i.Name));
        // The place set limits the matches: with only Workspace, just Lake is left.
        Assert.Equal(["Lake"], Inventory.Search(items, "alp", new HashSet<Place> { Place.Workspace }).Select(i => i.Name));
        // A blank query matches every item.
        Assert.Equal(3, Inventory.Search(items, " ", all).Count);
    }
}
