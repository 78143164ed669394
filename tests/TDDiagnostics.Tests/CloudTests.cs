using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using TDDiagnostics.Core;
using TDDiagnostics.Core.Cloud;
using TDDiagnostics.Core.Crossgrade;
using TDDiagnostics.Stubs;

namespace TDDiagnostics.Tests;

/// <summary>
/// CloudClient against the stand-in for both cloud servers, and the licence check. The client tests
/// begin behind the check, with a licence the test makes. Serial, since warnings are compared in
/// the current language.
/// </summary>
[Collection(Serial.Name)]
public sealed class CloudTests : IDisposable
{
    private const string AccountKey = "TEST-ACCOUNT-KEY";
    private readonly TempInstall install = new();
    private readonly TdCloudStandIn cloud;

    public CloudTests()
    {
        var folder = Directory.CreateDirectory(Path.Combine(install.Root, "account")).FullName;
        // m1 appears both under Mine and under OwnTracks, so a merged fetch must list it once; o1
        // and o2 exist only in the older interface's lists.
        File.WriteAllText(Path.Combine(folder, "account.json"), new JsonObject
        {
            ["Key"] = AccountKey, ["LicenseDays"] = 30,
            ["Mine"] = new JsonArray(new JsonObject { ["ItemId"] = "m1", ["Type"] = "Track", ["Name"] = "Morning", ["DistanceKm"] = 42.5 }),
            ["Archived"] = new JsonArray(new JsonObject { ["ItemId"] = "a1", ["Type"] = "Route", ["Name"] = "Old", ["ArchiveFolder"] = "2019" }),
            ["SharedWithMe"] = new JsonArray(new JsonObject { ["ItemId"] = "s1", ["Type"] = "Track", ["Name"] = "From Ann", ["OwnerName"] = "Ann" }),
            ["MyShared"] = new JsonArray(new JsonObject { ["ItemId"] = "p1", ["Type"] = "POI", ["Name"] = "Cafe", ["Visibility"] = 2 }),
            ["Collaborations"] = new JsonArray(new JsonObject
            {
                ["Item"] = new JsonObject { ["ItemId"] = "c1", ["Type"] = "Route", ["Name"] = "Team" },
                ["Role"] = "Editor", ["Collaborators"] = new JsonArray("Ann", "Bob"), ["VersionCount"] = 3,
            }),
            ["VersionTrash"] = new JsonArray(new JsonObject { ["VersionItemId"] = "v1", ["BaseName"] = "Team", ["EditorName"] = "Bob", ["VersionNumber"] = 2 }),
            ["OwnTracks"] = new JsonArray(new JsonObject { ["ItemId"] = "m1", ["Name"] = "Morning" }, new JsonObject { ["ItemId"] = "o1", ["Name"] = "Only here", ["Distance"] = 12.0 }),
            ["OwnRoutes"] = new JsonArray(new JsonObject { ["ItemId"] = "o2", ["Name"] = "Old route" }),
        }.ToJsonString());
        TempInstall.WriteGpx(Path.Combine(folder, "m1.gpx"), "Morning");
        TempInstall.WriteGpx(Path.Combine(folder, "o1.gpx"), "Only here");
        cloud = new TdCloudStandIn(folder);
    }

    public void Dispose()
    {
        cloud.Dispose();
        install.Dispose();
    }

    private CloudClient Client(string key) =>
        new(new FoundLicense(key, null), restBase: cloud.BaseAddress, portalBase: cloud.BaseAddress);

    [Fact]
    public async Task Fetch_returns_every_area_and_the_own_items_the_portal_lacks()
    {
        var snapshot = await Client(AccountKey).FetchAsync();

        Assert.Empty(snapshot.Warnings);
        // Expected order: one item per portal area, then the own items the portal lacks; m1 is not
        // repeated.
        Assert.Equal(["m1", "a1", "s1", "p1", "c1", "v1", "o1", "o2"], snapshot.Items.Select(i => i.ItemId));
        // The first six items follow the declaration order of CloudArea, which this assertion also
        // ties to exactly six values.
        Assert.Equal(Enum.GetValues<CloudArea>(), snapshot.Items.Take(6).Select(i => i.Area));
        var byId = snapshot.Items.ToDictionary(i => i.ItemId);
        Assert.Equal("2019", byId["a1"].Detail);
        Assert.Equal("Ann", byId["s1"].Detail);
        // Visibility 2 in MyShared is expected to show as the localized public text.
        Assert.Equal(L.T("C.Public"), byId["p1"].Detail);
        Assert.Equal(("Editor", "Ann, Bob", 3), (byId["c1"].Role, byId["c1"].Collaborators, byId["c1"].VersionCount));
        // o1, known only from OwnTracks, counts as Mine and takes Distance 12.0 as DistanceKm; o2
        // from OwnRoutes is typed Route.
        Assert.Equal(("Route", CloudArea.Mine, 12.0), (byId["o2"].Type, byId["o1"].Area, byId["o1"].DistanceKm!.Value));
        // LicenseDays 30 becomes an expiry about thirty days from now; the one-day margin each
        // side absorbs rounding.
        Assert.InRange(snapshot.ExpiresOn!.Value, DateTime.Now.AddDays(29), DateTime.Now.AddDays(31));
    }

    [Fact]
    public async Task Unknown_key_gives_the_key_warning_and_no_items()
    {
        // With a wrong key the portal answers 401 and the older interface returns an Error object.
        var snapshot = await Client("SOMEONE-ELSE").FetchAsync();

        Assert.Contains(L.T("C.W.Key"), snapshot.Warnings);
        Assert.Empty(snapshot.Items);
    }

    [Fact]
    public async Task Unreachable_portal_gives_a_warning_and_keeps_the_own_items()
    {
        // Takes a free port and releases it at once, so nothing is expected to listen at the
        // address built from it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = new UriBuilder(cloud.BaseAddress) { Port = ((IPEndPoint)probe.LocalEndpoint).Port }.ToString();
        probe.Stop();

        var snapshot = await new CloudClient(new FoundLicense(AccountKey, null), restBase: cloud.BaseAddress, portalBase: closed).FetchAsync();

        // L.T with an empty argument yields the fixed start of the portal warning; the rest
        // carries the error text.
        Assert.StartsWith(L.T("C.W.Portal", ""), Assert.Single(snapshot.Warnings));
        // The older interface still answers, so only its own items come through.
        Assert.Equal(["m1", "o1", "o2"], snapshot.Items.Select(i => i.ItemId));
    }

    [Fact]
    public async Task Download_takes_the_portal_then_the_sas_path_for_own_items_only()
    {
        var client = Client(AccountKey);

        // m1 is on the portal, so its GPX comes from the portal's gpx endpoint.
        Assert.Contains("Morning", await client.DownloadGpxAsync(new CloudItem { ItemId = "m1", Type = "Track", Area = CloudArea.Mine }));
        // o1 is not on the portal, so the client asks the older interface for a SAS address and
        // downloads through it.
        Assert.Contains("Only here", await client.DownloadGpxAsync(new CloudItem { ItemId = "o1", Type = "Track", Area = CloudArea.Mine }));
        // The same id in a non-own area gets no SAS fallback and yields null.
        Assert.Null(await client.DownloadGpxAsync(new CloudItem { ItemId = "o1", Type = "Track", Area = CloudArea.SharedWithMe }));
    }

    [Fact]
    public void Find_reads_the_licence_from_the_td_store_and_refuses_a_missing_or_expired_one()
    {
        // Points every folder into the temp root, so Find sees only what the test writes.
        var folders = new Folders(Path.Combine(install.Root, "Documents"), Path.Combine(install.Root, "AppData"), Path.Combine(install.Root, "Local"));
        var avalonia = new Variant(Product.TdAvalonia, folders);
        Assert.Null(FoundLicense.Find(avalonia));

        Directory.CreateDirectory(Path.GetDirectoryName(avalonia.SettingsJson)!);
        File.WriteAllText(avalonia.SettingsJson!, """{ "LicenseKey": "ABC-123", "LicenseExpiresOn": "2001-01-01" }""");
        // An expiry in the past makes Find return null even though a key is present.
        Assert.Null(FoundLicense.Find(avalonia));

        // Without an expiry field the key is accepted.
        File.WriteAllText(avalonia.SettingsJson!, """{ "LicenseKey": "ABC-123" }""");
        var found = FoundLicense.Find(avalonia)!;
        Assert.Equal("ABC-123", found.Key);
        // Sha1 is the lowercase hex SHA-1 of the key, as the older interface expects it.
        Assert.Equal("5bd0981387a3f29ca3f58d6a4e6ba69a98707eee", found.Sha1);

        var wpf = new Variant(Product.TdWpf, folders);
        // The WPF edition's key is read from a user.config below LocalAppData; Find is expected to
        // locate it under this folder structure.
        var config = Path.Combine(folders.LocalAppData, "Vendor", "TrackOfTheDay_Url_x", "1.0", "user.config");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The expiry is written one year ahead so the licence counts as valid.
        File.WriteAllText(config, $"""
            <configuration><userSettings><TrackOfTheDay.Properties.Settings>
            <setting name="LicenseKey" serializeAs="String"><value>XYZ-9</value></setting>
            <setting name="LicenseExpiresOn" serializeAs="String"><value>{DateTime.Now.AddYears(1):yyyy-MM-dd}</value></setting>
            </TrackOfTheDay.Properties.Settings></userSettings></configuration>
            """);
        Assert.Equal("XYZ-9", FoundLicense.Find(wpf)!.Key);
    }
}
