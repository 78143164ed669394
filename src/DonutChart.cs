using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TDDiagnostics;

/// <summary>
/// Donut chart: outer annulus = the total, each slice a coloured arc
/// spanning its fraction, total figure centred, and a legend +
/// percentages alongside.
/// </summary>
public sealed class DonutChart : Control
{
    public List<(string Category, double Count, Color Color)> Slices { get; private set; } = [];

    public void Update(List<(string Category, double Count, Color Color)> slices)
    {
        // Only positive counts are kept, so every slice has a positive sweep and the legend lists
        // just those.
        Slices = slices.Where(s => s.Count > 0).ToList();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var total = Slices.Sum(s => s.Count);
        if (total <= 0) return;

        // The ring takes at most 45% of the width, leaving the rest for the legend that starts at
        // diameter + 20.
        var diameter = Math.Min(Bounds.Height, Bounds.Width * 0.45) - 8;
        var cx = diameter / 2 + 4;
        var center = new Point(cx, Bounds.Height / 2);
        var outer = diameter / 2;
        var inner = outer * 0.58;

        var angle = -Math.PI / 2; // start at top
        foreach (var slice in Slices)
        {
            var sweep = 2 * Math.PI * slice.Count / total;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // Trimming 0.01 rad leaves the gap; the 0.001 floor stops tiny slices from running
                // backwards. A lone slice ends just short of a full turn, because an arc whose
                // ends coincide draws nothing.
                var end = angle + Math.Max(sweep - 0.01, 0.001); // slight gap between arcs
                // Without the large-arc flag, an arc over half the ring would take the short way
                // round; it follows the trimmed arc, as drawn.
                var large = end - angle > Math.PI;
                ctx.BeginFigure(Polar(center, outer, angle), true);
                ctx.ArcTo(Polar(center, outer, end), new Size(outer, outer), 0,
                    large, SweepDirection.Clockwise);
                ctx.LineTo(Polar(center, inner, end));
                ctx.ArcTo(Polar(center, inner, angle), new Size(inner, inner), 0,
                    large, SweepDirection.CounterClockwise);
                ctx.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(slice.Color), null, geo);
            angle += sweep;
        }

        var centreLabel = ChartPalette.Text(total.ToString("N0"), 20, Brushes.White,
            FontWeight.SemiBold);
        context.DrawText(centreLabel,
            new Point(center.X - centreLabel.Width / 2, center.Y - centreLabel.Height / 2));

        // Legend: category + count + percentage.
        var legendTop = Math.Max(4, center.Y - Slices.Count * 11);
        var x = diameter + 20;
        foreach (var slice in Slices)
        {
            context.DrawEllipse(new SolidColorBrush(slice.Color), null,
                new Point(x + 5, legendTop + 8), 5, 5);
            var text = ChartPalette.Text(
                $"{slice.Category}  {slice.Count:N0} · {100 * slice.Count / total:N0} %",
                12, Brushes.White);
            context.DrawText(text, new Point(x + 16, legendTop));
            legendTop += 22;
        }
    }

    private static Point Polar(Point c, double r, double a) =>
        new(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
}
