using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;
using static Spindle.Windows.Views.Ui;

namespace Spindle.Windows.Views;

/// <summary>Previews a split suggestion: its shares laid out over a span, the
/// labels over them, and the button that takes it.</summary>
internal static class SuggestionPreview
{
    /// <summary>Each owned stretch clipped to <c>from..to</c>, marking where a
    /// seam falls inside that window.</summary>
    internal static IReadOnlyList<Row> Rows(SplitSuggestion suggestion, long from, long to)
    {
        var stretches = suggestion.Stretches;
        // With no stretches or an empty window there are no rows, and Layout falls back to
        // percentages.
        if (stretches == null || stretches.Count <= 0 || to <= from)
            return Array.Empty<Row>();
        var rows = new List<Row>();
        for (var index = 0; index < stretches.Count; index++)
        {
            // The first stretch reaches back and the last reaches forward without end, and each
            // stretch ends where the next begins, so together they cover all time.
            var start = index == 0 ? long.MinValue : stretches[index].Start;
            var end = index == stretches.Count - 1 ? long.MaxValue : stretches[index + 1].Start;
            var top = Math.Max(start, from);
            var bottom = Math.Min(end, to);
            if (bottom <= top)
                continue;
            // A seam is marked only when a later stretch begins inside the window. For example,
            // with starts 0, 100 and 200 and window 50..150, the rows are (A, 50, 100, no cut) and
            // (B, 100, 150, cut), and C is skipped.
            rows.Add(new Row(stretches[index].Target, top, bottom, Cut: index > 0 && start > from));
        }
        return rows;
    }

    /// <summary>The sparkle button for a span: it speaks and shows the suggestion,
    /// and clicking it takes the split, reporting a failure.</summary>
    internal static Button Spark(
        MainWindow owner, TimeEntryResponse entry, SplitSuggestion suggestion, Func<Task> take)
    {
        var weak = suggestion.Strength == SplitStrength.Weak;
        var icon = Ui.Classed(
            Icon(weak ? "IconSparkle" : "IconSparkleFilled", weak ? "secondary" : "brand"),
            "small");
        var spark = new Button
        {
            Content = icon,
            Padding = new Thickness(2),
            MinWidth = 0,
            MinHeight = 0,
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        var button = Ui.Spoken(Ui.Named(Ui.Classed(spark, "subtle"), "CalendarSuggestion"),
            Spoken(owner, entry, suggestion));
        AutomationProperties.SetHelpText(button, EvidenceStrip.Spoken(owner, suggestion));
        ToolTip.SetTip(button, Tip(owner, suggestion));
        ToolTip.SetPlacement(button, PlacementMode.Top);
        button.Click += async (_, _) =>
        {
            try
            {
                // Resumes on the UI thread so Notify runs there.
                await take().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // An exception with an empty message still reports something.
                owner.Notify(string.IsNullOrEmpty(ex.Message) ? "Couldn't split the entry." : ex.Message);
            }
        };
        return button;
    }

    internal static string Spoken(MainWindow owner, TimeEntryResponse entry, SplitSuggestion suggestion)
    {
        var advisor = owner.Splits;
        var lead = suggestion.Stretches == null
            ? "Split suggested: " + string.Join(", ", advisor.Summary(suggestion, entry).Split(" · "))
            : $"{advisor.Title(suggestion)}: {advisor.Summary(suggestion, entry)}";
        var doubt = suggestion.Strength == SplitStrength.Weak ? " The logs back this only lightly." : "";
        return $"{lead}.{doubt} {(Takeable(suggestion) ? "Activate to take it; Undo puts it back." : "Activate to choose a project for each repository.")}";
    }

    internal static bool Takeable(SplitSuggestion suggestion)
        => suggestion.Parts.All(part => part.HasTarget);

    private static Control Tip(MainWindow owner, SplitSuggestion suggestion)
    {
        var panel = Stack(
            8,
            Text(owner.Splits.Title(suggestion) + (suggestion.Stretches == null ? " as agents worked" : ""), "medium"),
            EvidenceStrip.Popover(owner, suggestion));
        if (suggestion.Strength == SplitStrength.Weak)
            panel.Children.Add(Wrapped(
                $"The logs back this only lightly: {(int)Math.Round(suggestion.Coverage * 100)}% of the time, few prompts.",
                "caption", "secondary"));
        panel.Children.Add(Wrapped(
            Takeable(suggestion) ? "Click to take it. Undo puts it back." : "Click to choose a project for each repository.",
            "caption", "secondary"));
        panel.MaxWidth = 280;
        return panel;
    }

    /// <summary>Where each share's area and the seams between them fall: side by
    /// side by percent without stretches, or down the clock's axis by time.</summary>
    internal static (IReadOnlyList<Part> Parts, IReadOnlyList<(Point, Point, long?)> Dividers)
        Layout(SplitSuggestion suggestion, TimeEntryResponse entry, long from, long to, Size size)
    {
        var parts = new List<Part>();
        var dividers = new List<(Point, Point, long?)>();
        var rows = Rows(suggestion, from, to);
        if (rows.Count == 0)
        {
            // Without the repositories' own times, the whole width is split by
            // the parts' percentages.
            var seconds = SplitAdvisor.PartSeconds(suggestion, entry);
            // At least 1 so that all-zero percents give zero widths instead of dividing by zero.
            var total = Math.Max(1, suggestion.Parts.Sum(part => part.Percent));
            var at = 0.0;
            for (var index = 0; index < suggestion.Parts.Count; index++)
            {
                // For example, a width of 300 with 60% and 40% gives 180 and 120, with a seam at
                // 180.
                var width = size.Width * suggestion.Parts[index].Percent / total;
                parts.Add(new Part(suggestion.Parts[index].Target, new Rect(at, 0, width, size.Height), seconds[index]));
                if (index > 0)
                    dividers.Add((new Point(at, 0), new Point(at, size.Height), null));
                at += width;
            }
            return (parts, dividers);
        }
        // Rows exist only when to > from, so span is positive.
        var span = to - from;
        foreach (var row in rows)
        {
            // Time maps linearly down the height. For example, a window of 0..3,600,000 ms on 360
            // px puts 1,800,000 at y 180.
            var y = size.Height * (row.From - from) / span;
            parts.Add(new Part(row.Target, new Rect(0, y, size.Width,
                size.Height * (row.To - row.From) / span), (row.To - row.From) / 1000));
            if (row.Cut)
                dividers.Add((new Point(0, y), new Point(size.Width, y), row.From));
        }
        return (parts, dividers);
    }

    /// <summary>The day's span and what splits it, in words.</summary>
    internal static string Hint(SplitSuggestion suggestion, TimeEntryResponse entry, MainWindow owner, bool named = true)
    {
        var seconds = SplitAdvisor.PartSeconds(suggestion, entry);
        var parts = suggestion.Stretches == null
            ? "Split " + string.Join(" · ", suggestion.Parts.Select((part, index) =>
                (named ? EvidenceStrip.NameOf(owner, part.Target) + " " : "") + Durations.ShortClock(seconds[index])))
            : owner.Splits.Title(suggestion);
        return parts + " · " + Action(suggestion);
    }

    private static string Action(SplitSuggestion suggestion)
        => Takeable(suggestion) ? "click ✦ to apply" : "click ✦ to choose projects";

    /// <summary>Labels laid over a <see cref="Fill"/>: the hint at the right edge,
    /// each moved seam's time on its line, and each share's name and time in its
    /// own colour. A label that would cover another, or fall off, is not placed,
    /// and its shorter form is tried instead.</summary>
    internal static Control Labels(MainWindow owner, SplitSuggestion suggestion, TimeEntryResponse entry,
        IReadOnlyList<Part> parts, IReadOnlyList<(Point At, Point End, long? Moved)> dividers, Size size, Rect text, double hidden)
    {
        var weak = suggestion.Strength == SplitStrength.Weak;
        // Labels stay within the width left after the hidden strip on the right.
        var width = Math.Max(0, size.Width - hidden);
        // The words and a 22×20 top-right corner are kept free of labels.
        var labels = new LabelLayer(width, new[] { text, new Rect(width - 22, 0, 22, 20) })
        {
            Width = size.Width,
            Height = size.Height,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        Border Form(string words, string? color, params string[] classes)
        {
            var form = Ui.Res(new Border
            {
                Child = Text(words, new[] { "caption", "mono" }.Concat(classes).ToArray()),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5, 0, 5, 1),
                BorderThickness = new Thickness(1),
                BorderBrush = ProjectBrush(color, weak ? 0.5 : 0.9)
            }, Border.BackgroundProperty, "SolidCardBackgroundBrush");
            // When ProjectBrush gives no brush for the colour, the border falls back to the
            // secondary text brush.
            if (form.BorderBrush == null)
                Ui.Res(form, Border.BorderBrushProperty, "TextSecondaryBrush");
            return form;
        }
        // The hint sits at the right edge, at the top, or at the bottom when the
        // top is taken.
        static IEnumerable<Point> Beside(Size pill, double width, Size tile)
            => new Point[] { new(width - 24 - pill.Width, 2), new(width - 4 - pill.Width, tile.Height - 2 - pill.Height) };
        // The named hint is tried first, then the one without names, then the
        // action alone; the shorter hint is left out when it says the same.
        var hint = Hint(suggestion, entry, owner);
        var terse = Hint(suggestion, entry, owner, named: false);
        var reasons = hint == terse
            ? new[] { Form(hint, null, "secondary"), Form(Action(suggestion), null, "secondary") }
            : new[] { Form(hint, null, "secondary"), Form(terse, null, "secondary"), Form(Action(suggestion), null, "secondary") };
        labels.Add(reasons, tile => Beside(tile, width, size));
        // Each moved seam's time sits on its line, centred or at the right edge.
        foreach (var (from, _, moved) in dividers)
        {
            if (moved is {} cut)
                labels.Add(new[] { Form(owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(cut)), null, "strong") },
                    pill =>
                    {
                        // The pill is centred on its seam but kept inside the tile, and at the top
                        // when the tile is shorter than the pill.
                        var y = Math.Clamp(from.Y - pill.Height / 2, 0, Math.Max(0, size.Height - pill.Height));
                        return new Point[] { new((width - pill.Width) / 2, y), new(width - 24 - pill.Width, y) };
                    });
        }
        foreach (var part in parts)
        {
            var color = SplitChips.ColorOf(owner, part.Target);
            var seconds = Durations.ShortClock(part.Seconds);
            var area = part.Area;
            labels.Add(new[] { Form(EvidenceStrip.NameOf(owner, part.Target) + " " + seconds, color), Form(seconds, color) }, pill =>
            {
                // An area running past the visible width is measured up to that width.
                var left = Math.Min(area.Right, width);
                var centre = new Point(area.Left + (Math.Min(area.Right, width) - area.Left - pill.Width) / 2, area.Top + (area.Height - pill.Height) / 2);
                var top = new Point(left - 4 - pill.Width, area.Top + 3);
                var below = new Point(left - 4 - pill.Width, area.Bottom - 3 - pill.Height);
                // Last, a spot a quarter of the way in, for a lane too narrow to
                // hold the label in its middle.
                var lane = centre.WithX(area.Left + (Math.Min(area.Right, width) - area.Left) / 4);
                // An area starting at the top tries below first, since the hint is tried at the
                // top.
                return area.Top > 0 ? new Point[] { top, below, centre, lane } : new Point[] { below, top, centre, lane };
            });
        }
        return labels;
    }

    /// <summary>The shares' areas, each with its project's brush, and the seams
    /// between them.</summary>
    internal sealed class Fill : Control
    {
        private readonly IReadOnlyList<(Part Part, IBrush Brush)> parts;
        private readonly IReadOnlyList<(Point At, Point End, long? Moved)> dividers;
        private readonly bool weak;
        private readonly Rect words;

        public Fill(MainWindow owner, IReadOnlyList<Part> parts,
            IReadOnlyList<(Point At, Point End, long? Moved)> dividers, bool weak, Rect text)
        {
            // The fill stays 2 px clear of the words.
            words = text.Inflate(2);
            this.parts = parts.Select(part =>
                (part, ProjectBrush(SplitChips.ColorOf(owner, part.Target), 1))).ToList();
            this.dividers = dividers;
            this.weak = weak;
            IsHitTestVisible = false;
        }

        /// <summary>Each share's area, lighter for a weak suggestion and clear of the words, and each seam
        /// in the card's own colour.</summary>
        public override void Render(DrawingContext context)
        {
            using var clip = context.PushGeometryClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(Bounds.Size)), new RectangleGeometry(words)));
            using (context.PushOpacity(weak ? 0.2 : 0.35))
                foreach (var (part, brush) in parts)
                    context.DrawRectangle(brush, null, part.Area);
            // Seams are drawn only when the card brush resolves.
            if (this.TryFindResource("SolidCardBackgroundBrush", ActualThemeVariant, out var card) && card is IBrush seam)
                foreach (var (at, end, _) in dividers)
                    context.DrawLine(new Pen(seam, 1.5), at, end);
        }
    }

    /// <summary>Absolutely placed labels over a tile that does not know them: the
    /// size is fed in through <see cref="ArrangeOverride"/>, and each label tries
    /// its own spots in order until one fits clear of the rest and the words.</summary>
    private sealed class LabelLayer : Panel
    {
        private double tile;
        private IReadOnlyList<Rect> reserved;
        private readonly List<(Control[] Forms, Func<Size, IEnumerable<Point>> Spots)> labels = new();

        public LabelLayer(double width, IReadOnlyList<Rect> reserved)
        {
            tile = width;
            this.reserved = reserved;
        }

        public LabelLayer Add(Control[] forms, Func<Size, IEnumerable<Point>> spots)
        {
            labels.Add((forms, spots));
            foreach (var form in forms)
                Children.Add(form);
            return this;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Children get infinite room so each form's DesiredSize is its natural size.
            foreach (var child in Children)
                child.Measure(Size.Infinity);
            // The layer's size is whatever the caller set, not what the labels need.
            return new Size(Width, Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Starts again from the reserved rects on every arrange, so placements from a previous
            // pass do not block this one.
            var taken = reserved.ToList();
            // Forms that are not placed are still arranged, far outside the clipped tile.
            var off = new Rect(-10000, -10000, 0, 0);
            foreach (var (forms, spots) in labels)
            {
                var placed = false;
                foreach (var form in forms)
                {
                    // Once one form of a label is placed, its shorter forms are not tried.
                    // Otherwise the first spot inside the tile that overlaps nothing taken wins.
                    var home = placed ? null
                        : spots(form.DesiredSize)
                            .Select(p => new Rect(p, form.DesiredSize))
                            .Cast<Rect?>().FirstOrDefault(r => r!.Value.Left >= 0 && r.Value.Top >= 0
                                    && r.Value.Right <= tile && r.Value.Bottom <= finalSize.Height
                                    && !taken.Any(t => t.Intersects(r.Value)));
                    if (home is {} at)
                    {
                        // Each placed label keeps a 1 px gap from the next.
                        taken.Add(at.Inflate(1));
                        form.Arrange(at);
                        placed = true;
                    }
                    else
                        form.Arrange(off.WithWidth(form.DesiredSize.Width).WithHeight(form.DesiredSize.Height));
                }
            }
            return finalSize;
        }
    }

    /// <summary>One owned stretch clipped to the window; <c>Cut</c> marks a seam
    /// at its start.</summary>
    internal sealed record Row(SplitTarget Target, long From, long To, bool Cut);

    internal sealed record Part(SplitTarget Target, Rect Area, long Seconds);
}
