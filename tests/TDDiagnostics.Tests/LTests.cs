/*
 * Checks the English and German text resources and the L lookup. One test switches cultures
 * through L.Set and restores the old one. The other reads both JSON files straight from the
 * assembly and compares their keys and placeholder numbers with every key the source code uses.
 * The class runs serially because L.Set changes the process culture.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using TDDiagnostics.Core;
using TDDiagnostics.Core.Cloud;
using TDDiagnostics.Core.Crossgrade;

namespace TDDiagnostics.Tests;

/// <summary>
/// The texts: both resources load, and a missing text falls back. On the UI thread, since an open
/// window rebuilds itself when the language changes.
/// </summary>
[Collection(Serial.Name)]
public sealed class LTests
{
    [AvaloniaFact]
    public void Resources_load_and_a_culture_without_texts_falls_back_to_english()
    {
        var before = L.Culture;
        try
        {
            L.Set("de-DE");
            var german = L.T("F.AllOk.Title");
            L.Set("en-GB");
            var english = L.T("F.AllOk.Title");
            // fr-FR has no resource, so T must return the English text, and an unknown key comes
            // back as the key itself.
            L.Set("fr-FR");

            Assert.NotEqual("F.AllOk.Title", english);
            Assert.NotEqual(english, german);
            Assert.Equal(english, L.T("F.AllOk.Title"));
            Assert.Equal("No.Such.Key", L.T("No.Such.Key"));
        }
        finally
        {
            // It is restored in finally so that a failed assert leaves no later test running in
            // German or French.
            L.Set(before);
        }
    }

    private static Dictionary<string, string> Texts(string culture)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"TDDiagnostics.i18n.{culture}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>
    /// Gives the distinct sorted placeholder indices, so "{0} of {1}, {0:N1}" yields "0,1"; a
    /// translation may reword a text but must use the same arguments.
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());

    /// <summary>Every key that src passes to L.T or {local:T}, and the keys it builds from enums.</summary>
    private static IEnumerable<string> UsedKeys()
    {
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(src.FullName, "src", "TDDiagnostics.csproj"))) src = src.Parent!;
        foreach (var file in Directory.EnumerateFiles(Path.Combine(src.FullName, "src"), "*.*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".cs") || f.EndsWith(".axaml")) && !f.Contains("/obj/") && !f.Contains("/bin/")))
        {
            // Only literal keys match, and keys built at run time are not seen by this scan, so
            // the ones built from enums are listed explicitly below.
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"L\.T\(""([^""]+)""\s*[,)]|\{local:T ([^}\s]+)\}"))
                yield return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        }
        foreach (var key in HelpSection.Keys) { yield return $"Help.{key}.Title"; yield return $"Help.{key}.Body"; }
        foreach (var place in Enum.GetValues<Place>()) yield return "I.Place." + place;
        foreach (var kind in new[] { "Track", "Route", "POI" }) yield return "I.Kind." + kind;
        foreach (var product in Enum.GetValues<Product>()) yield return "X.Product." + product;
        foreach (var part in Enum.GetValues<BackupParts>().Where(p => p != BackupParts.None)) yield return "Ui.Part." + part;
        // None and All get no key of their own.
        foreach (var part in Enum.GetValues<CrossParts>().Where(p => p is not (CrossParts.None or CrossParts.All))) yield return "Ui.CrossPart." + part;
    }

    [Fact]
    public void Both_languages_hold_every_used_key_with_the_same_placeholders()
    {
        var english = Texts("en-GB");
        var german = Texts("de-DE");

        Assert.Equal(english.Keys.Order(), german.Keys.Order());
        Assert.All(english, kv => Assert.True(Placeholders(kv.Value) == Placeholders(german[kv.Key]), kv.Key));
        var missing = UsedKeys().Distinct().Where(key => !english.ContainsKey(key)).ToList();
        Assert.Empty(missing);
        // Enumerated again with duplicates; more than 200 shows the scan really found the source
        // files.
        Assert.True(UsedKeys().Count() > 200);
    }
}
