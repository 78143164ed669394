// Stand-in for the two TD cloud servers (the portal's api/tdd endpoints and the older REST
// interface api/GpxItem/ with its SAS downloads), which cannot be reached from here. It is not the
// real service: it serves one account from a folder on 127.0.0.1, for the tests that compile it in.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TDDiagnostics.Stubs;

/// <summary>
/// Serves one cloud account from a folder: account.json (Key, LicenseDays, the portal lists Mine,
/// Archived, SharedWithMe, MyShared, Collaborations, VersionTrash, and the older interface's
/// OwnTracks and OwnRoutes) and one &lt;ItemId&gt;.gpx per item. Both servers answer on BaseAddress.
/// </summary>
public sealed class TdCloudStandIn : IDisposable
{
    private static readonly string[] PortalLists = ["Mine", "Archived", "SharedWithMe", "MyShared", "Collaborations", "VersionTrash"];

    private readonly string folder;
    private readonly JsonObject account;
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, string> sasTokens = [];

    public TdCloudStandIn(string accountFolder)
    {
        folder = accountFolder;
        account = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "account.json")))!.AsObject();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseAddress);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address both interfaces answer on, ending in a slash.</summary>
    public string BaseAddress { get; }

    private string Key => (string)account["Key"]!;

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { await AnswerAsync(context); }
            catch (Exception) { context.Response.StatusCode = 500; }
            context.Response.Close();
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        if (path.StartsWith("api/tdd/", StringComparison.Ordinal))
        {
            if (context.Request.Headers["X-License-Key"] != Key)
            {
                context.Response.StatusCode = 401;
                return;
            }
            var rest = path["api/tdd/".Length..];
            if (rest == "status")
                await Json(context, new JsonObject { ["License"] = new JsonObject { ["RemainingDays"] = account["LicenseDays"]?.DeepClone(), ["IsValid"] = true } });
            else if (rest == "all")
                await Json(context, new JsonObject(PortalLists.Select(list => KeyValuePair.Create(list, account[list]?.DeepClone()))));
            else if (rest.StartsWith("gpx/", StringComparison.Ordinal) && PortalIds().Contains(Uri.UnescapeDataString(rest[4..])))
                await Gpx(context, Uri.UnescapeDataString(rest[4..]));
            else
                context.Response.StatusCode = 404;
        }
        else if (path == "api/GpxItem/" && context.Request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(context.Request.InputStream);
            // The body is a JSON string whose text is the request object.
            var request = JsonNode.Parse(JsonSerializer.Deserialize<string>(await reader.ReadToEndAsync())!)!;
            await Json(context, Legacy((int)request["Action"]!, (string?)request["Key"], (string?)request["ItemId"]));
        }
        else if (path.StartsWith("sas/", StringComparison.Ordinal) && sasTokens.TryGetValue(path[4..], out var itemId))
        {
            await Gpx(context, itemId);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>The older interface: own tracks (11) and routes (12), and SAS addresses (5, 6).</summary>
    private JsonObject Legacy(int action, string? key, string? itemId)
    {
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(Key)));
        if (!string.Equals(key, sha1, StringComparison.OrdinalIgnoreCase))
            return new JsonObject { ["Error"] = "Invalid license key" };
        var list = action is 11 or 5 ? "OwnTracks" : "OwnRoutes";
        var infos = action switch
        {
            11 or 12 => account[list]?.DeepClone() ?? new JsonArray(),
            5 or 6 => new JsonArray((account[list]?.AsArray() ?? []).Where(i => (string?)i?["ItemId"] == itemId).Select(_ =>
            {
                var token = Guid.NewGuid().ToString("N");
                sasTokens[token] = itemId!;
                return (JsonNode)new JsonObject { ["ItemId"] = itemId, ["SasUri"] = BaseAddress + "sas/" + token };
            }).ToArray()),
            _ => null,
        };
        if (infos is null) return new JsonObject { ["Error"] = "Unknown action " + action };
        return new JsonObject { [list == "OwnTracks" ? "TrackInfos" : "RouteInfos"] = infos };
    }

    /// <summary>Every id the portal lists, in any area.</summary>
    private HashSet<string> PortalIds()
    {
        var ids = new HashSet<string>();
        foreach (var list in PortalLists)
        {
            foreach (var entry in account[list]?.AsArray() ?? [])
            {
                var id = (string?)entry?["ItemId"] ?? (string?)entry?["Item"]?["ItemId"] ?? (string?)entry?["VersionItemId"];
                if (id is not null) ids.Add(id);
            }
        }
        return ids;
    }

    private async Task Gpx(HttpListenerContext context, string itemId)
    {
        var file = Path.Combine(folder, itemId + ".gpx");
        if (!File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = "application/gpx+xml";
        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
    }

    private static async Task Json(HttpListenerContext context, JsonNode body)
    {
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    public void Dispose()
    {
        listener.Stop();
        listener.Close();
    }
}
