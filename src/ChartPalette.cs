using Avalonia.Media;

namespace TDDiagnostics;

/// <summary>
/// Shared palette + typography for both charts.  Fixed colours rather
/// than the design system's theme-aware tokens: charts are drawn in a
/// world-coordinate context that's re-entered on every redraw, and a
/// handful of mid-tone colours stay legible on both light and dark
/// surfaces.
/// </summary>
public static class ChartPalette
{
    /// <summary>Category hue sequence (design system spec order).</summary>
    public static readonly Color[] Series =
    [
        Color.Parse("#3987e5"), // brand
        Color.Parse("#FF3030"), // red
        Color.Parse("#2e9e5b"), // green
        Color.Parse("#e8a33d"), // amber
        Color.Parse("#6f42c1"), // purple
        Color.Parse("#0f8b8d"), // teal
        Color.Parse("#c9457f"), // pink
        Color.Parse("#8ab52a"), // lime
        Color.Parse("#737378"), // neutral
        Color.Parse("#5a6b7b"), // slate
    ];

    /// <summary>Axis/tick text — ink-faint (#adb5bd) stays readable on both.</summary>
    public static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#adb5bd"));

    /// <summary>1px grid lines — dark-theme rgba(255,255,255,0.12) border.</summary>
    public static readonly IBrush Grid = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));

    /// <summary>
    /// Default family at normal weight; Text builds its own typeface per call so each piece of text
    /// can pick its weight.
    /// </summary>
    public static readonly Typeface Font = new(FontFamily.Default);

    /// <summary>
    /// Always left-to-right and formatted with the current culture. The caller measures the
    /// returned object's Width and Height to position it.
    /// </summary>
    public static FormattedText Text(string text, double size, IBrush brush,
        FontWeight weight = FontWeight.Normal) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight), size, brush);
}
