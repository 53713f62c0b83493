/*
 * Draws one stacked bar per report bucket, with billable hours at the bottom in a strong tone and
 * non-billable hours above in a faint one. Horizontal grid lines mark hour ticks. The vertical
 * scale tops out at the last tick ReportFormat.HourTicks returns for the largest bucket, which is
 * at least a quarter hour. A legend sits in a strip above the plot, and date labels sit below the
 * bars, thinned to roughly twelve and formatted in British English according to the resolution.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>A stacked bar chart of time by period, the headline report's bars. The date format of the labels follows the resolution.</summary>
public sealed class TimeChart : Avalonia.Controls.Control
{
    private readonly ReportBucket[] buckets;
    private readonly ReportResolution resolution;

    public TimeChart(ReportBucket[] buckets, ReportResolution resolution)
    {
        this.buckets = buckets;
        this.resolution = resolution;
        Height = 220;
        ClipToBounds = false;
    }

    private IBrush Resource(string key) => this.FindResource(ActualThemeVariant, key) as IBrush ?? Brushes.Gray;

    public override void Render(DrawingContext context)
    {
        var typeface = new Typeface(this.FindResource("SpindleFontFamily") as FontFamily ?? FontFamily.Default);
        var secondary = Resource("TextSecondaryBrush");
        // A translucent theme text colour sits on any surface, light or dark.
        var tone = (Resource("TextPrimaryBrush") as ISolidColorBrush)?.Color ?? Colors.Black;
        IBrush Tone(double alpha) => new SolidColorBrush(tone, alpha);

        FormattedText Text(string text, IBrush brush) => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, brush);

        double top = 22;
        double axis = 20;
        // The 0.25 hour floor keeps a usable scale when buckets are empty or all zero, and
        // DefaultIfEmpty stops Max throwing on an empty array.
        var ticks = ReportFormat.HourTicks(Math.Max(0.25, buckets.Select(b => b.Seconds / 3600d).DefaultIfEmpty(0).Max()));
        // The last tick is the top of the plot, so bar and grid heights are measured against it.
        double maxHours = ticks[^1];
        var tickTexts = ticks.Select(t => Text(ReportFormat.HourTick(t), secondary)).ToArray();
        // The left margin is the widest tick label plus 8 px, and labels are right-aligned 8 px
        // short of the plot.
        double labels = tickTexts.Max(l => l.Width) + 8;
        // Reserves 22 px above for the legend and 20 px below for date labels; the 10 px minimum
        // keeps the plot positive in tiny bounds.
        var plot = new Rect(labels, top, Math.Max(10, Bounds.Width - labels), Math.Max(10, Bounds.Height - top - axis));
        var gridPen = new Pen(Resource("DividerBrush"));
        for (int i = 0; i < ticks.Length; i++)
        {
            // Rounding and then adding 0.5 puts each 1 px line on a pixel centre so it draws
            // crisp.
            double y = Math.Round(plot.Bottom - plot.Height * ticks[i] / maxHours) + 0.5;
            context.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            context.DrawText(tickTexts[i], new Point(labels - 8 - tickTexts[i].Width, y - tickTexts[i].Height / 2));
        }

        var billable = Tone(0.72);
        var nonBillable = Tone(0.20);

        // The legend, right-aligned in the chart's own space above the plot.
        const double legendMark = 10;
        var legendBillable = Text("Billable", secondary);
        var legendFree = Text("Non-billable", secondary);
        // Laid out right to left: "Non-billable" ends at the right edge with its swatch 5 px
        // before it, and "Billable" ends 13 px before that swatch.
        double legendX = Bounds.Width - legendFree.Width;
        context.DrawText(legendFree, new Point(legendX, 0));
        context.FillRectangle(nonBillable, new Rect(legendX - legendMark - 5, 3, legendMark, legendMark), 2);
        legendX -= legendMark + 18 + legendBillable.Width;
        context.DrawText(legendBillable, new Point(legendX, 0));
        context.FillRectangle(billable, new Rect(legendX - legendMark - 5, 3, legendMark, legendMark), 2);

        // With no buckets the grid and legend still show.
        if (buckets.Length == 0)
        {
            return;
        }

        double slot = plot.Width / buckets.Length;
        // A bar fills 62% of its slot but never more than 48 px.
        double barWidth = Math.Min(48, slot * 0.62);
        // For example, 31 daily buckets give a step of 2 and label every other day, while 11 give
        // a step of 1.
        int tickStep = Math.Max(1, buckets.Length / 12);
        // Compares only the first and last bucket, so month labels carry a year when the range
        // crosses years.
        bool yearShown = buckets[0].Start.Year != buckets[^1].Start.Year;
        var culture = BritishEnglish.Culture;
        for (int i = 0; i < buckets.Length; i++)
        {
            var bucket = buckets[i];
            double x = plot.Left + slot * i + (slot - barWidth) / 2;
            // Seconds become hours over maxHours; for a 178 px plot and an 8 h top, 4 billable
            // hours stand 89 px tall.
            double billableHeight = plot.Height * bucket.BillableSeconds / 3600 / maxHours;
            double nonBillableHeight = plot.Height * (bucket.Seconds - bucket.BillableSeconds) / 3600 / maxHours;
            if (nonBillableHeight > 0)
            {
                context.FillRectangle(nonBillable, new Rect(x, plot.Bottom - billableHeight - nonBillableHeight, barWidth, nonBillableHeight), 2);
            }

            if (billableHeight > 0)
            {
                context.FillRectangle(billable, new Rect(x, plot.Bottom - billableHeight, barWidth, billableHeight), 2);
            }

            if (i % tickStep != 0)
            {
                continue;
            }

            // Day resolution shows weekday and day when there are at most seven buckets, and the
            // day alone otherwise; "%d" makes "d" a custom format rather than the short date
            // pattern.
            string label = resolution switch
            {
                ReportResolution.Month => bucket.Start.ToString(yearShown ? "MMM yy" : "MMM", culture),
                ReportResolution.Week => bucket.Start.ToString("d MMM", culture),
                _ => bucket.Start.ToString(buckets.Length <= 7 ? "ddd d" : "%d", culture)
            };

            var text = Text(label, secondary);
            // Each label is centred under its slot, 4 px below the plot.
            context.DrawText(text, new Point(plot.Left + slot * i + (slot - text.Width) / 2, plot.Bottom + 4));
        }
    }
}
