/*
 * Draws a bottom-anchored stacked bar chart, one bar per label and one segment per series, under a
 * 40px left axis column. Render first sums each bucket across series and rounds the largest total
 * up with NiceCeiling, then draws five gridlines with ticks, the bars, thinned x labels and a
 * one-row legend. Update replaces labels and series and requests a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TDDiagnostics;

public sealed record ChartSeries(string Name, Color Color, double[] Values);

/// <summary>
/// Stacked bar chart: one bar per bucket, one rounded segment per
/// series, bottom-anchored y-axis with a nice ceiling, series-keyed
/// legend underneath.
/// </summary>
public sealed class StackedBarChart : Control
{
    public string[] Labels { get; set; } = [];
    public List<ChartSeries> Series { get; set; } = [];

    public void Update(string[] labels, List<ChartSeries> series)
    {
        Labels = labels;
        Series = series;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        // Reserves 8px above the plot and 46px below for the x labels and the legend row.
        var plotHeight = bounds.Height - 46 - 8; // legend row height
        var plotWidth = bounds.Width - 40 - 8; // left axis column
        if (Labels.Length == 0 || plotWidth <= 0 || plotHeight <= 0) return;

        // A series shorter than Labels counts as zero for the missing buckets.
        var totals = Enumerable.Range(0, Labels.Length)
            .Select(i => Series.Sum(s => i < s.Values.Length ? s.Values[i] : 0))
            .ToArray();
        // The floor of 1 keeps Log10 in NiceCeiling defined when every total is zero.
        var ceiling = NiceCeiling(Math.Max(1, totals.Max()));

        // Horizontal grid + y ticks.
        var grid = new Pen(ChartPalette.Grid);
        for (var step = 0; step <= 4; step++)
        {
            // Gridlines sit at quarters of the ceiling; with a ceiling of 50 the ticks read 0, 13,
            // 25, 38, 50 after N0 rounding.
            var y = 8 + plotHeight - plotHeight * step / 4;
            context.DrawLine(grid, new Point(40, y), new Point(40 + plotWidth, y));
            var tick = ChartPalette.Text((ceiling * step / 4).ToString("N0"), 11, ChartPalette.Ink);
            context.DrawText(tick, new Point(34 - tick.Width, y - tick.Height / 2));
        }

        var slot = plotWidth / Labels.Length;
        var barWidth = Math.Min(34, slot * 0.7);
        // Thins x labels to about 14: 30 labels give a stride of 3, labelling every third bar.
        var stride = Math.Max(1, (int)Math.Ceiling(Labels.Length / 14.0));

        for (var i = 0; i < Labels.Length; i++)
        {
            var x = 40 + slot * i + (slot - barWidth) / 2;
            var top = 8 + plotHeight;
            // Segments stack upward in Series order; zero or negative values are skipped and add
            // no height.
            foreach (var series in Series)
            {
                var value = i < series.Values.Length ? series.Values[i] : 0;
                if (value <= 0) continue;
                var height = plotHeight * value / ceiling;
                context.FillRectangle(new SolidColorBrush(series.Color),
                    new Rect(x, top - height, barWidth, height), 2);
                top -= height;
            }

            if (i % stride == 0)
            {
                var label = ChartPalette.Text(Labels[i], 11, ChartPalette.Ink);
                context.DrawText(label,
                    new Point(40 + slot * i + slot / 2 - label.Width / 2, 8 + plotHeight + 4));
            }
        }

        // Legend keyed to series colour, on the last row.
        var legendY = bounds.Height - 12;
        var cursor = 40.0;
        foreach (var series in Series)
        {
            context.DrawEllipse(new SolidColorBrush(series.Color), null,
                new Point(cursor + 5, legendY), 5, 5);
            var label = ChartPalette.Text(series.Name, 12, Brushes.White);
            context.DrawText(label, new Point(cursor + 14, legendY - label.Height / 2));
            // Each entry advances by its text width plus room for the dot and a gap.
            cursor += label.Width + 32;
        }
    }

    /// <summary>Rounds a count up to the next 1-2-5 × 10ⁿ step.</summary>
    public static double NiceCeiling(double value)
    {
        // Scales to the value's power of ten: 37 has magnitude 10, and 5 × 10 = 50 is the first
        // step not below it.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (var step in new[] { 1, 2, 5, 10 })
        {
            if (step * magnitude >= value) return step * magnitude;
        }
        return 10 * magnitude;
    }
}
