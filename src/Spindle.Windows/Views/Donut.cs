/*
 * Draws a ring chart where each slice's arc is proportional to its share of the summed seconds,
 * starting at the top and running clockwise in array order. Each slice becomes a closed annular
 * sector filled with its project colour, or with a half-transparent track colour when
 * Ui.ProjectBrush gives none. When the total is not positive, a plain ring in the tertiary text
 * brush is drawn instead. The total string and a "total" caption are centred inside the ring.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Spindle.Windows.Views;

/// <summary>A project-composition donut, the headline report's minor visual.</summary>
public sealed class Donut : Avalonia.Controls.Control
{
    /// <summary>
    /// Pairs a duration with a colour string; slices without positive seconds take no room.
    /// </summary>
    private readonly (double seconds, string color)[] slices;
    private readonly string total;

    public Donut((double seconds, string color)[] slices, string total)
    {
        this.slices = slices;
        this.total = total;
        Width = 180;
        Height = 180;
    }

    public override void Render(DrawingContext context)
    {
        // The ring fits the smaller side, so a non-square bound still gets a round, centred ring.
        double diameter = Math.Min(Bounds.Width, Bounds.Height);
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double outer = diameter / 2;
        // For the default 180×180 size this gives an outer radius of 90, an inner radius of 55.8
        // and a band 34.2 thick.
        double inner = outer * 0.62;
        double totalSeconds = slices.Sum(s => s.seconds);
        IBrush track = this.FindResource(ActualThemeVariant, "TextTertiaryBrush") as IBrush ?? Brushes.Gray;

        Point On(double radius, double angle) => new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));

        if (totalSeconds <= 0)
        {
            // A circle stroked at the mid radius with a pen as wide as the band covers exactly
            // where slices would go.
            context.DrawEllipse(null, new Pen(track, outer - inner), center, (outer + inner) / 2, (outer + inner) / 2);
        }

        double start = -Math.PI / 2;
        // Each slice loses 0.012 radians at both ends when there are several, which leaves a small
        // gap between neighbours; a lone slice runs unbroken.
        double gap = slices.Length > 1 ? 0.012 : 0;
        foreach (var (seconds, color) in slices)
        {
            if (seconds <= 0)
            {
                continue;
            }

            // For example, slices of 3600 and 1200 seconds sweep 3π/2 and π/2.
            double sweep = seconds / totalSeconds * Math.PI * 2;
            double from = start + gap;
            // An arc that ends where it starts draws nothing, so a whole ring stops just short.
            double to = start + Math.Min(sweep, Math.PI * 2 - 0.001) - gap;
            // A slice thinner than its two gaps ends up with to ≤ from and is skipped, but start
            // still advances by its sweep.
            if (to > from)
            {
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    // ArcTo needs the large-arc flag past half a turn, or it takes the short way
                    // between the same endpoints.
                    bool large = to - from > Math.PI;
                    // Outer arc clockwise, a radial line inward, then the inner arc back
                    // counter-clockwise, and closing the figure forms the sector.
                    ctx.BeginFigure(On(outer, from), true);
                    ctx.ArcTo(On(outer, to), new Avalonia.Size(outer, outer), 0, large, SweepDirection.Clockwise);
                    ctx.LineTo(On(inner, to));
                    ctx.ArcTo(On(inner, from), new Avalonia.Size(inner, inner), 0, large, SweepDirection.CounterClockwise);
                    ctx.EndFigure(true);
                }

                context.DrawGeometry(Ui.ProjectBrush(color) ?? new SolidColorBrush((track as ISolidColorBrush)?.Color ?? Colors.Gray, .5), null, geometry);
            }

            start += sweep;
        }

        var font = new Typeface(this.FindResource("SpindleFontFamily") as FontFamily ?? FontFamily.Default, weight: FontWeight.SemiBold);
        var primary = this.FindResource(ActualThemeVariant, "TextPrimaryBrush") as IBrush ?? Brushes.Black;
        var secondary = this.FindResource(ActualThemeVariant, "TextSecondaryBrush") as IBrush ?? Brushes.Gray;
        var totalText = new FormattedText(total, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, font, 16, primary);
        var captionText = new FormattedText("total", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(font.FontFamily), 12, secondary);
        // The total sits just above the centre and the caption just below it, and both are centred
        // horizontally.
        context.DrawText(totalText, new Point(center.X - totalText.Width / 2, center.Y - totalText.Height + 2));
        context.DrawText(captionText, new Point(center.X - captionText.Width / 2, center.Y + 2));
    }
}
