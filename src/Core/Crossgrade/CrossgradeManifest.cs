/*
 * Describes a crossgrade package and moves four shared preferences between the two settings
 * formats of the application variants. CrossgradeManifest holds the package header, counts, and
 * lists of items, POIs, session entries and extras; CommonSettings carries language, map mode,
 * distance unit and user profile. SettingsStore.Read turns a variant's native store into
 * CommonSettings, and Write puts them back. WPF variants use an XML user config whose map mode is
 * an index into MapModes; the others use a JSON file keyed by name. Unreadable sources read as
 * null values, while Write throws when an existing store cannot be parsed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace TDDiagnostics.Core.Crossgrade;

public enum CrossgradeConflict
{
    Ask,
    Replace,
    Skip
}

/// <summary>What to exchange between the application variants.</summary>
public sealed class CrossgradeManifest
{
    public const string FileName = "crossgrade.json";
    public const string Marker = "TD-Crossgrade";

    /// <summary>
    /// Defaults to Marker, so a manifest created in code already carries the identifying kind
    /// string; Format starts at 1.
    /// </summary>
    public string Kind { get; set; } = Marker;
    public int Format { get; set; } = 1;
    public DateTime Created { get; set; }
    public string Machine { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Tool { get; set; } = string.Empty;

    public CommonSettings Settings { get; set; } = new();
    public List<CrossItem> Items { get; set; } = [];
    public List<CrossPoi> Pois { get; set; } = [];
    public List<CrossSession> Session { get; set; } = [];
    public List<string> Extras { get; set; } = [];

    public Product Source { get; set; }
    public CrossParts Parts { get; set; }
    public int Files { get; set; }
    public long Bytes { get; set; }

    /// <summary>
    /// One indented-output options instance, held in a static readonly field and reused for every
    /// serialization that passes it.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Counts items by their Kind string, so an item whose Kind is none of Track, Route or GpxFile
    /// lands in no bucket; the six counts are passed in this order to the summary text.
    /// </summary>
    public string Summary() => L.T("X.Summary",
        Items.Count(i => i.Kind == "Track"),
        Items.Count(i => i.Kind == "Route"),
        Items.Count(i => i.Kind == "GpxFile"),
        Pois.Count,
        Session.Count,
        Extras.Count);
}

/// <summary>One GPX-backed item; <see cref="Row"/> keeps the whole database row.</summary>
public sealed class CrossItem
{
    public string Kind { get; set; } = "GpxFile";     // Track | Route | GpxFile
    public string Name { get; set; } = string.Empty;
    public string? Guid { get; set; }
    public string Entry { get; set; } = string.Empty;
    public string? ArchiveRelative { get; set; }
    public Dictionary<string, JsonElement>? Row { get; set; }
}

public sealed class CrossPoi
{
    public string Name { get; set; } = string.Empty;
    public string? Guid { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? Elevation { get; set; }
    public string? Description { get; set; }
    public string? Comment { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? WebSite { get; set; }
    public string? HashTags { get; set; }
    public int? Rating { get; set; }
    public string? Type { get; set; }
    public string? Category { get; set; }
    public string? Image { get; set; }
    public bool FromSession { get; set; }
    public Dictionary<string, JsonElement>? Row { get; set; }
}

public sealed class CrossSession
{
    public string Name { get; set; } = string.Empty;
    public string Entry { get; set; } = string.Empty;
    public int Type { get; set; }
    public bool Selected { get; set; }
}

/// <summary>Preferences harmonised between the applications.</summary>
public sealed class CommonSettings
{
    public string? Language { get; set; }
    public string? MapMode { get; set; }
    public string? DistanceUnit { get; set; }
    public int? UserProfile { get; set; }

    /// <summary>
    /// True only when all four preferences are null; an empty string still counts as a value here,
    /// though Read turns blank languages into null.
    /// </summary>
    public bool IsEmpty => Language is null && MapMode is null && DistanceUnit is null && UserProfile is null;
}

/// <summary>Reading and writing the harmonised preferences in the native format of
/// each variant. Everything else stays where it is.</summary>
public static class SettingsStore
{
    private const string SettingsSection = "TrackOfTheDay.Properties.Settings";

    /// <summary>
    /// Position matters: WPF stores keep the map mode as an index into this array, so a stored 2
    /// reads as AerialNoLabels and writing AerialNoLabels stores 2. Reordering or inserting entries
    /// would change what stored indices mean.
    /// </summary>
    public static readonly string[] MapModes =
    [
        "Road", "Aerial", "AerialNoLabels",
        "HereStandard", "HereTraffic", "HereRoad", "HereRoadVR", "HereRoadPOIs", "HereRoadDark",
        "HereRoadLite", "HereLogistics", "HereSatellite", "HereTopo", "HereTerrain",
        "AzureRoad", "AzureSatellite", "AzureSatelliteNoLables",
        "OpenStreetMap", "OSMTopoMap", "OSMOutdoorMap", "OSMHikingMap", "OSMCyclingMap", "OSMHorseRidingMap",
        "GoogleMapsRoadMode", "GoogleMapsTrafficMode", "GoogleMapsTerrain", "GoogleMapsHybrid",
        "NatGeo", "Generic", "Transportation", "WaterColor", "Light", "Dark",
        "BingMapsHybrid", "WorldTopoMap", "GrayScaleMap", "WorldMap", "Weather", "TopPlus", "Michelin",
        "OfflineMap", "OfflineMapNight"
    ];

    /// <summary>
    /// Write puts a language into the JSON store only when it appears in this list; the WPF path
    /// accepts any culture string.
    /// </summary>
    public static readonly string[] AvaloniaLanguages = ["en-US", "de-DE", "fr-FR", "es-ES", "it-IT", "pt-PT", "nl-NL"];

    public static CommonSettings Read(Variant variant)
    {
        var result = new CommonSettings();
        if (variant.IsWpf)
        {
            var config = variant.FindUserConfig();
            result.Language = Blank(ReadUserConfigValue(config, "CurrentUICulture"));
            // The index is bounds-checked, so a stored 99 or -1 leaves MapMode null instead of
            // throwing.
            if (int.TryParse(ReadUserConfigValue(config, "MapMode"), out var mode) && mode >= 0 && mode < MapModes.Length)
                result.MapMode = MapModes[mode];
            // Any parsed number other than 1 is taken as kilometres, so 0 and 5 both give km.
            if (int.TryParse(ReadUserConfigValue(config, "CurrentDistanceUnit"), out var unit))
                result.DistanceUnit = unit == 1 ? "mi" : "km";
            // Profiles are read only for TD variants and only in the range 1 to 3; anything else
            // stays null.
            if (variant.IsTd && int.TryParse(ReadUserConfigValue(config, "SelectedUserProfile"), out var profile) && profile is >= 1 and <= 3)
                result.UserProfile = profile;
        }
        else
        {
            result.Language = Blank(ReadJsonString(variant.SettingsJson, "Language"));
            var mode = ReadJsonString(variant.SettingsJson, "MapMode");
            // The JSON store keeps the mode name, which is accepted only when it is one of
            // MapModes.
            result.MapMode = mode is not null && MapModes.Contains(mode) ? mode : null;
            var unit = ReadJsonString(variant.SettingsJson, "DistanceUnit");
            result.DistanceUnit = unit is "km" or "mi" ? unit : null;
            // The file is parsed again here because the profile is a number, which ReadJsonString
            // would not return.
            if (variant.IsTd &&
                ReadJson(variant.SettingsJson)?["SelectedUserProfile"] is JsonValue profile &&
                profile.TryGetValue<int>(out var profileValue) && profileValue is >= 1 and <= 3)
                result.UserProfile = profileValue;
        }
        return result;
    }

    /// <summary>Writes the settings into the variant store, creating what is missing.
    /// Returns a note about what was done.</summary>
    public static string Write(Variant variant, CommonSettings settings)
    {
        if (variant.IsWpf)
        {
            var config = variant.FindUserConfig();
            // Only non-null settings become entries, so null settings leave the stored values
            // untouched.
            var values = new Dictionary<string, string>();
            if (settings.Language is not null) values["CurrentUICulture"] = settings.Language;
            if (settings.MapMode is not null)
            {
                var index = Array.IndexOf(MapModes, settings.MapMode);
                if (index >= 0) values["MapMode"] = index.ToString();
            }
            // Mirror of Read: mi is stored as 1 and every other unit as 0.
            if (settings.DistanceUnit is not null) values["CurrentDistanceUnit"] = settings.DistanceUnit == "mi" ? "1" : "0";
            if (variant.IsTd && settings.UserProfile is not null) values["SelectedUserProfile"] = settings.UserProfile.Value.ToString();

            if (config is not null)
            {
                WriteUserConfig(config, values);
                return L.T("X.SettingsWritten", config);
            }
            // Without a user config the values go to AutoSettings.tds under DataRoot/Cache, and
            // the language is left out of that file.
            var tds = Path.Combine(variant.DataRoot, "Cache", "AutoSettings.tds");
            values.Remove("CurrentUICulture");
            WriteTds(tds, values);
            return L.T("X.SettingsTds", tds);
        }

        var json = variant.SettingsJson!;
        JsonObject root;
        if (File.Exists(json))
        {
            // An existing file that cannot be parsed as a JSON object stops the write instead of
            // being replaced, so its other keys are not lost; a missing file starts from an empty
            // object.
            root = ReadJson(json) ?? throw new InvalidDataException(L.T("X.SettingsUnreadable", json));
        }
        else
        {
            root = new JsonObject();
        }
        if (settings.Language is not null && AvaloniaLanguages.Contains(settings.Language)) root["Language"] = settings.Language;
        if (settings.MapMode is not null) root["MapMode"] = settings.MapMode;
        if (settings.DistanceUnit is not null) root["DistanceUnit"] = settings.DistanceUnit;
        if (variant.IsTd && settings.UserProfile is not null) root["SelectedUserProfile"] = settings.UserProfile.Value;
        Directory.CreateDirectory(Path.GetDirectoryName(json)!);
        // Writing to a side file and then moving it over the target replaces the settings in one
        // step, so a failure while writing leaves the previous file intact.
        var temporary = json + ".tdd";
        File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, json, overwrite: true);
        return L.T("X.SettingsWritten", json);
    }

    private static void WriteTds(string file, Dictionary<string, string> values)
    {
        // Builds a new document holding only the given values; Save replaces any existing file, so
        // earlier entries in it are not kept.
        var section = new XElement(SettingsSection);
        foreach (var (key, value) in values)
            SetSetting(section, key, value);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        new XDocument(new XDeclaration("1.0", "utf-8", null), section).Save(file);
    }

    /// <summary>Sets the value of a named setting in the section, adding the setting
    /// when it is missing.</summary>
    private static void SetSetting(XElement section, string name, string value)
    {
        // Matches the first setting whose name attribute equals name; a missing one is added with
        // serializeAs String and an empty value element.
        var setting = section.Elements("setting").FirstOrDefault(s => (string?)s.Attribute("name") == name);
        if (setting == null)
        {
            setting = new XElement("setting", new XAttribute("name", name), new XAttribute("serializeAs", "String"), new XElement("value"));
            section.Add(setting);
        }
        var v = setting.Element("value");
        // An existing setting without a value element gets one, so the assignment below always has
        // a target.
        if (v == null) setting.Add(v = new XElement("value"));
        v.Value = value;
    }

    private static void WriteUserConfig(string config, Dictionary<string, string> values)
    {
        var document = XDocument.Load(config);
        // Values are written only inside the first element named after SettingsSection; a config
        // without it is treated as unreadable.
        var section = document.Descendants(SettingsSection).FirstOrDefault()
                      ?? throw new InvalidDataException(L.T("X.SettingsUnreadable", config));
        foreach (var (key, value) in values)
            SetSetting(section, key, value);
        var temporary = config + ".tdd";
        document.Save(temporary);
        File.Move(temporary, config, overwrite: true);
    }

    public static string? ReadUserConfigValue(string? config, string name)
    {
        if (config is null || !File.Exists(config)) return null;
        try
        {
            // Searches every setting element in the document, not just the settings section, and
            // returns the first match's value; a missing file, a missing setting or any load
            // failure gives null.
            return XDocument.Load(config).Descendants("setting")
                .FirstOrDefault(s => (string?)s.Attribute("name") == name)?.Element("value")?.Value;
        }
        catch (Exception) { return null; }
    }

    public static JsonObject? ReadJson(string? file)
    {
        // Returns null for a null path, a missing file, a parse error or a root that is not a JSON
        // object.
        try { return file is not null && File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null; }
        catch (Exception) { return null; }
    }

    public static string? ReadJsonString(string? file, string key)
    {
        var root = ReadJson(file);
        // Only string values count; a number or an object under key gives null.
        return root?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// Empty or whitespace-only text becomes null so it is not carried over as a setting.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
