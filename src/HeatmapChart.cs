/*
 * Draws a 7-row by 24-column grid of rounded squares, one per day and hour, with hour labels
 * across the top and day labels down a 42px left column. Update swaps in a new grid and labels and
 * schedules a redraw. Render then colours each cell from its count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TDDiagnostics;

/// <summary>
/// Hour-of-day × day-of-week heatmap.  Cells fade with √count, normalised
/// to the busiest bucket.
/// </summary>
public sealed class HeatmapChart : Control
{
    /// <summary>
    /// Render reads every [d, h] for d below 7 and h below 24, so any grid passed to Update must be
    /// at least that size.
    /// </summary>
    public int[,] Values { get; private set; } = new int[7, 24];
    public string[] DayLabels { get; set; } = [];

    public void Update(int[,] values, string[] dayLabels)
    {
        Values = values;
        DayLabels = dayLabels;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        // Square cells sized to fit both ways, with 2px gaps: a width of 522 gives 480 / 24 − 2 =
        // 18px cells on a 20px pitch.
        var cell = Math.Min((Bounds.Width - 42) / 24.0 - 2,
            (Bounds.Height - 16) / 7.0 - 2);
        if (cell <= 2) return;

        // Starting at 1 keeps the division below defined; an all-zero grid draws only empty cells.
        var max = 1;
        foreach (var v in Values) max = Math.Max(max, v);

        // Hour header (every 2h).
        for (var h = 0; h < 24; h += 2)
        {
            var label = ChartPalette.Text(h.ToString("00"), 10, ChartPalette.Ink);
            context.DrawText(label, new Point(42 + h * (cell + 2), 0));
        }

        var blue = Color.Parse("#3987e5");
        var emptyCell = new SolidColorBrush(Color.Parse("#343a40"));
        for (var d = 0; d < 7; d++)
        {
            var y = 16 + d * (cell + 2);
            // Rows past the end of DayLabels are drawn without a label.
            if (d < DayLabels.Length)
            {
                var day = ChartPalette.Text(DayLabels[d], 11, ChartPalette.Ink);
                context.DrawText(day, new Point(0, y + cell / 2 - 7));
            }
            for (var h = 0; h < 24; h++)
            {
                var count = Values[d, h];
                // Opacity rises with the square root of the share of the busiest cell: count 25
                // with max 100 gives 0.12 + 0.88 × 0.5 = 0.56.
                IBrush brush = count == 0
                    ? emptyCell
                    : new SolidColorBrush(blue, 0.12 + 0.88 * Math.Sqrt((double)count / max));
                context.FillRectangle(brush,
                    new Rect(42 + h * (cell + 2), y, cell, cell), 2);
            }
        }
    }
}
