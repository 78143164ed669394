using Avalonia.Headless.XUnit;
using TDDiagnostics.Core;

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
            L.Set("fr-FR");

            Assert.NotEqual("F.AllOk.Title", english);
            Assert.NotEqual(english, german);
            Assert.Equal(english, L.T("F.AllOk.Title"));
            Assert.Equal("No.Such.Key", L.T("No.Such.Key"));
        }
        finally
        {
            L.Set(before);
        }
    }
}
