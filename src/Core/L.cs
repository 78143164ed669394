using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TDDiagnostics.Core;

/// <summary>
/// The user-interface strings, loaded per culture from embedded JSON files. A saved choice wins;
/// otherwise the Windows display language decides, falling back to en-GB. A key missing in the
/// current culture falls back to English, then German, then the key itself.
/// </summary>
public static class L
{
    public static readonly (string Culture, string Name)[] Cultures =
    [
        ("de-DE", "Deutsch"),
        ("en-US", "English (US)"),
        ("en-GB", "English (GB)"),
        ("fr-FR", "Français"),
        ("es-ES", "Español"),
        ("it-IT", "Italiano"),
        ("nl-NL", "Nederlands"),
        ("pt-PT", "Português"),
        ("ro-RO", "Română"),
        ("ru-RU", "Русский"),
        ("zh-CN", "中文"),
        ("ja-JP", "日本語"),
    ];

    /// <summary>Raised after the language has been changed, so the windows can rebuild themselves.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Replaced by the static constructor before first use, so this initial value is never seen
    /// from outside.
    /// </summary>
    public static string Culture { get; private set; } = "de-DE";

    private static Dictionary<string, string> current = [];
    /// <summary>
    /// These fallbacks are declared after current but before the static constructor runs, so they
    /// are loaded when T first looks them up.
    /// </summary>
    private static readonly Dictionary<string, string> English = Load("en-GB");
    private static readonly Dictionary<string, string> German = Load("de-DE");

    /// <summary>
    /// Runs Set, which also raises Changed; no handler can be attached yet at this point.
    /// </summary>
    static L() => Set(Default());

    public static void Set(string culture)
    {
        // An unknown culture name silently becomes en-GB rather than failing.
        if (Cultures.All(c => c.Culture != culture))
        {
            culture = "en-GB";
        }

        Culture = culture;
        current = Load(culture);
        // Setting the CultureInfo makes dates and numbers format by the chosen language, on this
        // thread and on every new one.
        var info = new CultureInfo(culture);
        CultureInfo.CurrentUICulture = info;
        CultureInfo.CurrentCulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentCulture = info;
        Changed?.Invoke();
    }

    /// <summary>A string by its key, formatted with <paramref name="args" />.</summary>
    public static string T(string key, params object[] args)
    {
        // Lookup order: chosen culture, then English, then German, then the key itself, so a
        // missing text shows its key instead of failing.
        if (!current.TryGetValue(key, out var text) && !English.TryGetValue(key, out text) && !German.TryGetValue(key, out text))
        {
            text = key;
        }

        // Without arguments the text is returned untouched, so literal braces in it need no
        // escaping.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>Whether a culture has its own translation for a key.</summary>
    public static bool Has(string culture, string key) => Load(culture).ContainsKey(key);

    /// <summary>The keys a culture's file carries.</summary>
    public static IReadOnlyCollection<string> Keys(string culture) => Load(culture).Keys;

    private static string Default()
    {
        // A saved choice wins when it names a known culture.
        var saved = Settings.Read("language");
        if (saved != null && Cultures.Any(c => c.Culture == saved))
        {
            return saved;
        }

        // Otherwise the Windows display language decides: an exact match first, then any culture
        // of the same language.
        var ui = CultureInfo.CurrentUICulture;
        // FirstOrDefault on a tuple array gives a default tuple whose Culture is null, which lets
        // the ?? chain go on. A UI language of "de-AT" matches no entry exactly, then picks
        // "de-DE" by the "de-" prefix.
        return Cultures.FirstOrDefault(c => c.Culture == ui.Name).Culture
            ?? Cultures.FirstOrDefault(c => c.Culture.StartsWith(ui.TwoLetterISOLanguageName + "-", StringComparison.Ordinal)).Culture
            ?? "en-GB";
    }

    private static Dictionary<string, string> Load(string culture)
    {
        // The resource name depends on the project's default namespace and folder; a missing
        // resource yields an empty dictionary, not an error.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"TDDiagnostics.i18n.{culture}.json");
        return stream == null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
