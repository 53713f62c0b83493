/*
 * Lays out one week as day columns over 24 hour rows and turns pointer gestures into new, moved,
 * resized or opened entries. The constructor builds the bar, the hour gutter and the scrolling
 * week, then calls Render. Render rebuilds the day heads and one tile per segment that
 * CalendarLayout gives for owner.Entries, and places each tile by the DaySegment in its Tag. A
 * press starts a CalendarDrag, each move replaces it through To and redraws the preview, and the
 * release hands it to FinishAsync. The drag and preview fields are shared by the pointer handlers,
 * Render and Tick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// The week as day columns and hour rows, each entry where <see cref="CalendarLayout"/> puts it. A drag on
/// empty time adds an entry for that span, a drag on an entry moves it, on its edge resizes it, and a click
/// opens it (<see cref="CalendarDrag"/>).
/// </summary>
public sealed class CalendarView : UserControl, ILoadable, ILivePage
{
    /// <summary>
    /// Pixels per hour, so a minute is 0.8 px and a day is 24 × 48 = 1152 px tall; the hour labels,
    /// WeekPanel, Lines and the first scroll offset all depend on it.
    /// </summary>
    private const double HourHeight = 48;

    private readonly MainWindow owner;
    private readonly TextBlock label = Ui.Text("", "bodyLarge");
    /// <summary>
    /// The 56 px first column matches the hour gutter of the scroll's "56,*" columns, so each day
    /// head sits over its own day column.
    /// </summary>
    private readonly Grid heads = new() { ColumnDefinitions = new ColumnDefinitions("56,*,*,*,*,*,*,*") };
    private readonly WeekPanel week = new() { Background = Brushes.Transparent };
    /// <summary>
    /// The earliest day whose entries count as loaded. LoadAsync fetches only the gap between an
    /// earlier week and this day and then moves it back, so each span is requested once.
    /// </summary>
    private DateOnly loadedSince;
    private CalendarDrag? drag;
    /// <summary>
    /// Where the press happened, in week coordinates; Moved passes the distance from it to
    /// CalendarDrag.To.
    /// </summary>
    private Point pressed;
    private Control? preview;
    /// <summary>
    /// Whole minutes since the Unix epoch at the last Render, which Tick compares against so the
    /// running entry is redrawn at most once a minute.
    /// </summary>
    private long shownMinute;

    public CalendarView(MainWindow owner)
    {
        this.owner = owner;
        var time = owner.Time;
        WeekStart = time.WeekStartDay(time.Today());
        // Starts three weeks before the current week, so weeks back to that point are not fetched
        // again.
        loadedSince = WeekStart.AddDays(-21);

        var hours = Ui.Stack(0);
        for (var hour = 0; hour < 24; hour++)
            hours.Children.Add(new Border { Height = HourHeight, Child = Ui.Text(new ClockTime(hour, 0).Field(time.Hour12), "caption", "secondary") });
        var bar = Ui.Row(8,
            Ui.Margin(Ui.Centered(Ui.Text("Calendar", "title")), 0, 0, 16, 0),
            Ui.Centered(Ui.Named(Ui.IconButton("IconChevronLeft", "Previous week", () => ShowAsync(WeekStart.AddDays(-7)), owner.Notify), "CalendarPrevious")),
            Ui.Centered(Ui.Named(Ui.Button("Today", () => ShowAsync(owner.Time.WeekStartDay(owner.Time.Today())), owner.Notify), "CalendarToday")),
            Ui.Centered(Ui.Named(Ui.IconButton("IconChevronRight", "Next week", () => ShowAsync(WeekStart.AddDays(7)), owner.Notify), "CalendarNext")),
            Ui.Margin(Ui.Centered(label), 8, 0, 0, 0));
        var scroll = new ScrollViewer { Content = Ui.Columns("56,*", 0, hours, new Panel { Children = { new Lines(), week } }) };
        // Opens scrolled to 07:00, since 7 × 48 = 336 px.
        scroll.Loaded += (_, _) => scroll.Offset = new Vector(0, 7 * HourHeight);
        var body = new DockPanel { Margin = new Thickness(32, 20, 32, 16) };
        body.Children.Add(Ui.Dock(Ui.Margin(bar, 0, 0, 0, 12), Dock.Top));
        body.Children.Add(Ui.Dock(Ui.Margin(heads, 0, 0, 0, 6), Dock.Top));
        body.Children.Add(scroll);
        Content = body;

        week.PointerPressed += Pressed;
        week.PointerMoved += Moved;
        week.PointerReleased += Released;
        Render();
    }

    /// <summary>The first day of the week shown.</summary>
    private DateOnly WeekStart { get; set; }

    public async Task LoadAsync()
    {
        if (WeekStart < loadedSince)
        {
            // For example, with loadedSince on the 1st, showing the week of the 25th fetches from
            // the 25th's midnight up to the 1st's midnight. Later weeks never fetch, because they
            // are not before loadedSince.
            await owner.LoadEntriesAsync(owner.Time.StartOf(WeekStart), owner.Time.StartOf(loadedSince));
            loadedSince = WeekStart;
        }
        // Split data is loaded for the shown week on every navigation, and only when agent logs
        // are on.
        if (owner.AgentLogsEnabled) await owner.Splits.LoadAsync(owner.Time.Week(WeekStart));
        Render();
    }

    private Task ShowAsync(DateOnly first)
    {
        WeekStart = first;
        return LoadAsync();
    }

    public void Refresh() => Render();

    /// <summary>The running entry grows each minute.</summary>
    public void Tick()
    {
        // Redraws only with no drag under way, so a gesture's tiles and preview aren't rebuilt
        // under the pointer. The running entry must start no later than the week's last day, and
        // the minute must have changed since the last Render.
        if (drag is null && owner.Running is { } running && owner.Time.Day(running.Start) <= WeekStart.AddDays(6)
            && DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 != shownMinute)
            Render();
    }

    private void Render()
    {
        var time = owner.Time;
        var now = DateTimeOffset.UtcNow;
        shownMinute = now.ToUnixTimeSeconds() / 60;
        var days = time.Week(WeekStart);
        week.Days = days;
        label.Text = CalendarLayout.Label(days);

        // When agent logs are off the dictionary stays empty, so no day gets a review button.
        var counts = owner.AgentLogsEnabled
            ? owner.Desktop.Review(days).GroupBy(i => time.Day(i.Start)).ToDictionary(g => g.Key, g => g.Count())
            : [];
        heads.Children.Clear();
        // Day i goes in column i + 1, because column 0 lies over the hour gutter.
        for (var i = 0; i < days.Length; i++)
            heads.Children.Add(Ui.Stack(2,
                Ui.Text(UserTime.Format(days[i], "ddd d"), days[i] == time.Today() ? "strong" : "secondary"),
                counts.TryGetValue(days[i], out var n) ? ReviewViews.DayButton(owner, n, ReviewScope.Day(days[i])) : null).Column(i + 1));

        week.Children.Clear();
        foreach (var segment in CalendarLayout.Layout(owner.Entries, days, time, now))
            week.Children.Add(Tile(segment));
        // Clearing the children removed any preview, so it is forgotten and drawn again over the
        // new tiles for a drag still under way.
        preview = null;
        ShowPreview();
    }

    private Control Tile(DaySegment segment)
    {
        var entry = segment.Entry;
        var project = owner.Catalog.Project(entry.ProjectId);
        var description = Ui.Text(entry.Description.Length == 0 ? "No description" : entry.Description, "caption", "medium");
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        var face = new Panel
        {
            Children = { Ui.Stack(0, description, project is null ? null : Ui.Text(project.Name, "caption", "secondary"),
                Ui.Text(owner.Time.Span(entry.Start, entry.Stop), "caption", "secondary", "mono")) },
        };
        // Locked days show no suggestion.
        if (!owner.Rules.IsLocked(owner.Time.Day(entry.Start)) && owner.Splits.Suggestion(entry) is { } suggestion)
        {
            // The suggested shares over the tile's own span, under its words, with their names over them.
            var from = CalendarLayout.Instant(segment.Day, segment.StartMinute, owner.Time).ToUnixTimeMilliseconds();
            var to = CalendarLayout.Instant(segment.Day, segment.EndMinute, owner.Time).ToUnixTimeMilliseconds();
            var words = face.Children[0];
            // The layout depends on the tile's size, so it is rebuilt on each resize. The previous
            // layers, found by their suggestion Tag, are removed first. Then the fill goes behind
            // the words at index 0 and the labels just above them at index 2, below the spark.
            face.SizeChanged += (_, e) =>
            {
                face.Children.RemoveAll([.. face.Children.Where(c => c.Tag is Spindle.Activity.SplitSuggestion)]);
                var (parts, dividers) = SuggestionPreview.Layout(suggestion, entry, from, to, e.NewSize);
                face.Children.Insert(0, new SuggestionPreview.Fill(owner, parts, dividers,
                    suggestion.Strength == Spindle.Activity.SplitStrength.Weak, new Rect(words.DesiredSize)) { Tag = suggestion });
                var labels = SuggestionPreview.Labels(owner, suggestion, entry, parts, dividers, e.NewSize, new Rect(words.DesiredSize), 0);
                labels.Tag = suggestion;
                face.Children.Insert(2, labels);
            };
            // The spark takes the suggestion when it can be taken outright, and otherwise opens
            // its review.
            face.Children.Add(SuggestionPreview.Spark(owner, entry, suggestion, () => SuggestionPreview.Takeable(suggestion)
                ? owner.Splits.ApplyAsync(entry, suggestion) : owner.Splits.ReviewAsync(entry)));
        }
        // The DaySegment in Tag is what WeekPanel.Place positions by and what Pressed reads to
        // find the entry.
        var tile = new Border
        {
            Child = face,
            Tag = segment,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Background = Ui.ProjectBrush(project?.Color, 0.22),
            BorderBrush = Ui.ProjectBrush(project?.Color),
        };
        // When the project has no brush, theme resources fill the background and the edge instead.
        if (tile.Background is null) tile.Res(Border.BackgroundProperty, "ChipBackgroundBrush");
        if (tile.BorderBrush is null) tile.Res(Border.BorderBrushProperty, "TextTertiaryBrush");
        return Ui.Spoken(Ui.Named(tile, "CalendarEntry"), description.Text + ", " + owner.Time.Span(entry.Start, entry.Stop));
    }

    /// <summary>The span a drag would give, drawn over the week while it lasts.</summary>
    private void ShowPreview()
    {
        if (preview is not null) week.Children.Remove(preview);
        // A Create drag that has spanned some minutes is drawn from its own anchor and current.
        // Any other drag offers its Preview, and only a Create or a DaySegment yields a span;
        // anything else draws nothing.
        object? spot = drag is CalendarDrag.Create { } create && create.Anchor != create.Current ? create : drag?.Preview();
        (DateOnly Day, double From, double To)? span = spot switch
        {
            CalendarDrag.Create c => (c.Day, Math.Min(c.Anchor, c.Current), Math.Max(c.Anchor, c.Current)),
            DaySegment s => (s.Day, s.StartMinute, s.EndMinute),
            _ => null,
        };
        // Tag lets WeekPanel place the preview like a tile; it ignores hit tests, so presses reach
        // the tiles and the week beneath.
        preview = span is { } at
            ? new Border
            {
                Tag = spot,
                IsHitTestVisible = false,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2),
                BorderThickness = new Thickness(1),
                Child = Ui.Text(owner.Time.Span(CalendarLayout.Instant(at.Day, at.From, owner.Time),
                    CalendarLayout.Instant(at.Day, at.To, owner.Time)), "caption", "mono"),
            }.Res(Border.BackgroundProperty, "BrandTintBrush").Res(Border.BorderBrushProperty, "BrandBrush")
            : null;
        if (preview is not null) week.Children.Add(preview);
    }

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(week);
        if (!point.Properties.IsLeftButtonPressed) return;
        // Climbs from the pressed visual to the week's direct child, which is a tile; a press on
        // empty time finds none and leaves segment null.
        var tile = (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault(c => c.Parent == week);
        var segment = tile?.Tag as DaySegment;
        bool? edge = null;
        if (tile is not null)
        {
            var y = e.GetPosition(tile).Y;
            // The edge zone is at most 6 px, or a quarter of a short tile. On a 20 px tile the
            // zone is 5 px: y ≥ 15 gives false (bottom edge), y ≤ 5 gives true (top edge), and
            // anything between is the body.
            var zone = Math.Min(6, tile.Bounds.Height / 4);
            edge = y >= tile.Bounds.Height - zone ? false : y <= zone ? true : null;
        }
        var (day, minute) = week.At(point.Position);
        // A read-only organization's time is only opened, never changed.
        drag = owner.ReadOnlyOrganization is null
            ? CalendarDrag.Begin(segment, edge, day, minute, owner.Rules, owner.Time)
            : segment is null ? null : new CalendarDrag.Open(segment.Entry);
        if (drag is null) return;
        pressed = point.Position;
        // Capturing keeps move and release events coming to the week even when the pointer leaves
        // it.
        e.Pointer.Capture(week);
        e.Handled = true;
    }

    private void Moved(object? sender, PointerEventArgs e)
    {
        if (drag is null) return;
        var at = e.GetPosition(week);
        var (day, minute) = week.At(at);
        // Each move builds a new drag from the day and minute under the pointer, the distance from
        // the press, and the rules.
        drag = drag.To(day, minute, Point.Distance(at, pressed), owner.Rules);
        ShowPreview();
    }

    private async void Released(object? sender, PointerReleasedEventArgs e)
    {
        if (drag is not { } done) return;
        // The drag is cleared before the await so Tick can redraw again, and ShowPreview removes
        // the preview.
        drag = null;
        e.Pointer.Capture(null);
        ShowPreview();
        // As an async void handler nothing awaits it, so failures are reported through Notify
        // rather than thrown.
        try { await FinishAsync(done); }
        catch (Exception error) { owner.Notify(error.Message); }
    }

    /// <summary>What a drag ends in: a new entry for the span, the entry moved or resized, or the entry opened.</summary>
    private async Task FinishAsync(CalendarDrag done)
    {
        var time = owner.Time;
        switch (done)
        {
            case CalendarDrag.Create c:
                // A create whose anchor equals its current, a click on empty time, adds nothing.
                if (c.Anchor != c.Current)
                    await owner.EditAsync(null, CalendarLayout.Instant(c.Day, Math.Min(c.Anchor, c.Current), time),
                        CalendarLayout.Instant(c.Day, Math.Max(c.Anchor, c.Current), time));
                break;
            // The Moved: true cases must come first: a Move or Resize that never moved falls
            // through to the later cases and just opens the entry.
            case CalendarDrag.Move { Moved: true } move:
                var start = CalendarLayout.Instant(move.Day, move.Start, time);
                // A move keeps the duration: the stop is the new start plus Duration minutes.
                await ChangeAsync(move.Entry, start, start.AddMinutes(move.Duration));
                break;
            case CalendarDrag.Resize { Moved: true } resize:
                // A resize changes only the dragged edge and keeps the entry's other edge as it
                // was.
                await ChangeAsync(resize.Entry,
                    resize.StartEdge ? CalendarLayout.Instant(resize.Day, resize.Start, time) : resize.Entry.Start,
                    resize.StartEdge ? resize.Entry.Stop : CalendarLayout.Instant(resize.Day, resize.End, time));
                break;
            case CalendarDrag.Open { Entry: var entry }:
                await owner.EditAsync(entry);
                break;
            case CalendarDrag.Move { Entry: var entry }:
                await owner.EditAsync(entry);
                break;
            case CalendarDrag.Resize { Entry: var entry }:
                await owner.EditAsync(entry);
                break;
        }
    }

    /// <summary>
    /// Sends the entry's own request with only start and stop replaced, through owner.MutateAsync.
    /// </summary>
    private Task ChangeAsync(TimeEntryResponse entry, DateTimeOffset start, DateTimeOffset? stop) =>
        owner.MutateAsync(() => owner.UpdateEntryAsync(entry, entry.Request() with { Start = start, Stop = stop }));

    /// <summary>The week's columns: each child placed by the day and minutes its tag names.</summary>
    private sealed class WeekPanel : Panel
    {
        public DateOnly[] Days { get; set; } = [];

        /// <summary>The day and minute under a point.</summary>
        public (DateOnly Day, double Minute) At(Point point) =>
            (Days[Math.Clamp((int)(point.X / (Bounds.Width / Days.Length)), 0, Days.Length - 1)],
                Math.Clamp(point.Y / HourHeight * 60, 0, CalendarLayout.MinutesPerDay));

        /// <summary>
        /// Returns null when the Tag names no placeable span or its day isn't in Days; the child is
        /// then measured and arranged at zero size.
        /// </summary>
        private Rect? Place(Control child, double width)
        {
            (DateOnly Day, double From, double To, int Lane, int Lanes)? spot = child.Tag switch
            {
                DaySegment s => (s.Day, s.StartMinute, s.EndMinute, s.Lane, s.Lanes),
                CalendarDrag.Create c => (c.Day, Math.Min(c.Anchor, c.Current), Math.Max(c.Anchor, c.Current), 0, 1),
                _ => null,
            };
            var column = spot is { } found ? Array.IndexOf(Days, found.Day) : -1;
            if (column < 0 || spot is not { } at) return null;
            // Each lane is column width over lane count. With 700 px, column 3, lane 1 of 2: the
            // lane is 50 px, x = 300 + 50 + 1 = 351, width 47. A 09:00–09:30 entry gets y = 432
            // and height 23, and is never shorter than 10 px.
            var lane = width / Days.Length / at.Lanes;
            return new Rect(column * width / Days.Length + at.Lane * lane + 1, at.From * HourHeight / 60,
                Math.Max(0, lane - 3), Math.Max(10, (at.To - at.From) * HourHeight / 60 - 1));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width falls back to 0; the height is always the full 24 hours.
            var width = double.IsFinite(availableSize.Width) ? availableSize.Width : 0;
            foreach (var child in Children)
                child.Measure(Place(child, width)?.Size ?? default);
            return new Size(width, 24 * HourHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var child in Children)
                child.Arrange(Place(child, finalSize.Width) ?? default);
            return finalSize;
        }
    }

    /// <summary>The hour and day lines behind the week.</summary>
    private sealed class Lines : Control
    {
        /// <summary>
        /// Draws 25 hour lines and 8 day lines, so both the top and bottom and the outer sides are
        /// edged; LightGray stands in when DividerBrush isn't found.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var pen = new Pen(this.FindResource("DividerBrush") as IBrush ?? Brushes.LightGray);
            for (var hour = 0; hour <= 24; hour++)
                context.DrawLine(pen, new Point(0, hour * HourHeight), new Point(Bounds.Width, hour * HourHeight));
            for (var day = 0; day <= 7; day++)
                context.DrawLine(pen, new Point(day * Bounds.Width / 7, 0), new Point(day * Bounds.Width / 7, Bounds.Height));
        }
    }
}
