using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;

namespace Spindle.Windows.Views;

/// <summary>
/// The guided review as a page of its own: the whole day (or week) at once, with every suggestion open at
/// full width. Closed by <c>Close</c>; undo lasts as long as the session, because it acts on the entries
/// rather than on the page.
///
/// One strip per day, then its rows: the suggestions, the handled ones and the entries around them, with
/// the same verbs one click each and a <c>ReviewNotice</c> below. <c>Change…</c> closes the page with the
/// suggestion so the editor can open it.
/// </summary>
public sealed class DayReviewView : UserControl
{
    readonly MainWindow owner;
    readonly ReviewSession session;
    /// <summary>
    /// Ids of suggestions being saved, one at a time or by Take all. Their rows are dimmed and
    /// their buttons disabled.
    /// </summary>
    readonly HashSet<string> busy = [];
    List<ReviewItem> items = [];
    bool takingAll;
    bool loaded;

    public DayReviewView(MainWindow owner, ReviewScope scope, ReviewSession? session = null)
    {
        this.owner = owner;
        // The session holds the selection, the decisions and the notice. It outlives every rebuild
        // of the page and can be passed in to carry them over.
        this.session = session ?? new ReviewSession();
        Scope = scope;
        Focusable = true;
        Name = "DayReview";

        KeyDown += OnKeyDown;
        owner.Refreshed += Changed;
        // Unsubscribing on detach keeps the window's refresh from redrawing a page that is no
        // longer shown.
        DetachedFromVisualTree += (_, _) => owner.Refreshed -= Changed;
        // Takes focus so the review keys work at once, then reads the evidence.
        AttachedToVisualTree += async (_, _) => { Focus(); await LoadAsync(); };
        // The first draw, before any evidence, shows the reading state.
        Render();
    }

    public ReviewScope Scope { get; private set; }

    /// <summary>What the page works through, top to bottom.</summary>
    public IReadOnlyList<ReviewItem> Items => items;

    /// <summary>Everything handled this sitting on the days shown, oldest first.</summary>
    public IReadOnlyList<ReviewDone> Handled => session.Done.Values
        .Where(d => Scope.Days.Contains(Time.Day(d.Item.Start)))
        .OrderBy(d => d.Item.Start).ToList();

    public ReviewNotice? Notice => session.Notice;
    public string? Selected => session.Selected;

    UserTime Time => owner.Time;
    Catalog Catalog => owner.Catalog;

    /// <summary>A change elsewhere redraws the page, posted rather than run inside the caller.</summary>
    void Changed() => Dispatcher.UIThread.Post(Render);

    /// <summary>Reads the evidence for the days shown, then draws again; a reply for days no longer shown
    /// is dropped.</summary>
    public async Task LoadAsync()
    {
        var shown = Scope;
        // While loaded is false, an empty page reads "Reading agent logs…" rather than "Nothing to
        // review".
        loaded = false;
        Render();
        try { await owner.Desktop.LoadReviewAsync(shown.Days); }
        catch (Exception error) { owner.Notify(error.Message); }
        // If Scope changed during the wait, a newer load owns the page, so this one stops.
        if (shown != Scope) return;
        loaded = true;
        Render();
    }

    void Render()
    {
        // Handled suggestions leave the work list. They come back as done rows under their day.
        items = [.. owner.Desktop.Review(Scope.Days).Where(i => !session.Done.ContainsKey(i.Id))];
        Follow();

        var header = Header();
        header.Margin = new Thickness(24, 20, 24, 16);

        var footer = new Border { Child = Footer(), Padding = new Thickness(24, 12) };
        var footerBar = Ui.Res(footer, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
        var panel = new DockPanel();
        panel.Children.Add(Ui.Dock(header, Dock.Top));
        panel.Children.Add(Ui.Dock(Ui.Divider(), Dock.Top));
        panel.Children.Add(Ui.Dock(footerBar, Dock.Bottom));
        panel.Children.Add(Body());
        Content = panel;
    }

    /// <summary>Keeps the open suggestion where the work has got to: acting on it removes it, and what was
    /// below moves up a place rather than the editor closing.</summary>
    void Follow()
    {
        // If the selection is still listed, only its position is recorded. Otherwise the item now
        // at the old position is selected, clamped to the last one. Example: taking the 3rd of 4
        // selects the former 4th, and taking the last of 4 selects the new last. An empty list
        // selects nothing.
        var at = items.FindIndex(i => i.Id == session.Selected);
        if (at >= 0) { session.SelectedIndex = at; return; }
        session.Selected = items.Count == 0 ? null : items[Math.Min(session.SelectedIndex, items.Count - 1)].Id;
    }

    void Select(string id)
    {
        session.Selected = id;
        // An id not in the list counts as position 0.
        session.SelectedIndex = Math.Max(0, items.FindIndex(i => i.Id == id));
        Render();
        Focus();
    }

    // MARK: Header

    Control Header()
    {
        var brand = new Border
        {
            Child = Ui.Centered(Ui.Icon("IconSparkle", "brand")), Width = 36, Height = 36,
            CornerRadius = new CornerRadius(8),
        }.Res(Border.BackgroundProperty, "BrandTintBrush");
        brand.Child!.HorizontalAlignment = HorizontalAlignment.Center;

        var handled = Handled;
        // No line while loading with nothing to show. After that: the breakdown, then "All done",
        // then the empty wording.
        string? breakdown = !loaded && items.Count == 0 && handled.Count == 0 ? null
            : items.Count > 0 ? ReviewItem.Breakdown(items)
            : handled.Count > 0 ? "All done"
            : Scope.IsWeek ? "Nothing to review on these days" : "Nothing to review";

        var titles = Ui.Stack(2,
            Ui.Named(Ui.Text(Title(), "subtitle"), "ReviewTitle"),
            breakdown is null ? null : Ui.Named(Ui.Text(breakdown, "secondary"), "ReviewBreakdown"));

        var earlier = Ui.IconButton("IconChevronLeft", Scope.IsWeek ? "Previous week" : "Previous day",
            () => Move(-1));
        var later = Ui.IconButton("IconChevronRight", Scope.IsWeek ? "Next week" : "Next day",
            () => Move(1));
        // Moving later stops at the period that contains today.
        later.IsEnabled = !Scope.Days.Contains(Time.Today());

        var toggle = new Segmented(
        [
            new("Day", "Day"),
            new("Week", "Week"),
        ], Scope.IsWeek ? 1 : 0, index => SwitchTo(index == 1));

        var takeable = Takeable();
        // Safe and fast (the rows save as they were offered), and one Undo covers all of it.
        var takeAll = Ui.Tip(Ui.Named(Ui.Button(takingAll ? "Saving…" : $"Take all ({takeable.Count})",
            () => TakeAllAsync(takeable), owner.Notify, "primary"), "ReviewTakeAll"),
            takeable.Count < items.Count
                ? "Save every suggestion here as offered; those that need a project or details stay, with one Undo for all"
                : "Save every suggestion here as offered, with one Undo for all");
        // Disabled when nothing can be taken, and while Take all is running.
        takeAll.IsEnabled = takeable.Count > 0 && !takingAll;

        var top = Ui.Columns("Auto,*,Auto,Auto,Auto", 12,
            Ui.Centered(brand), Ui.Centered(titles), Ui.Centered(Ui.Row(2, earlier, later)),
            toggle, Ui.Centered(takeAll));

        var total = items.Count + handled.Count;
        // The progress bar appears only when there is something to count.
        return total == 0 ? top : Ui.Stack(14, top, Progress(handled.Count, total));
    }

    /// <summary>Takeable now and not being saved already: what <c>Take all</c> would do.</summary>
    List<ReviewItem> Takeable() =>
        items.Where(i => owner.Desktop.Hold(i) is null && !busy.Contains(i.Id)).ToList();

    /// <summary>How far through the days shown the reviewing has got.</summary>
    static Control Progress(int done, int total)
    {
        var bar = new ProgressBar
        {
            Minimum = 0, Maximum = total, Value = done,
            Height = 4, MinHeight = 4,
            Name = "ReviewProgress",
        };
        var spokenBar = Ui.Spoken(bar, $"Reviewed: {done} of {total} done");
        var words = Ui.Named(Ui.Text($"{done} of {total} done", "caption", "secondary", "mono"), "ReviewProgressText");
        return Ui.Columns("*,Auto", 12, Ui.Centered(spokenBar), Ui.Centered(words));
    }

    string Title()
    {
        var today = Time.Today();
        if (!Scope.IsWeek) return $"{Time.DayHeading(Scope.Days[0])} · {Time.LongDay(Scope.Days[0])}";
        // "The last 7 days" only when the week ends today and starts six days before, which is
        // seven days inclusive.
        return Scope.Days[^1] == today && Scope.Days[0] == today.AddDays(-6)
            ? "The last 7 days"
            : CalendarLayout.Label(Scope.Days);
    }

    // MARK: Footer

    Control Footer()
    {
        static Control Hint(string key, string text) => Ui.Row(5,
            Ui.Centered(Ui.Keycap(key)),
            Ui.Centered(Ui.Text(text, "caption", "secondary")));

        // The message (took it / undo it / a failed save) takes the hints' place while current.
        Control? left = null;
        if (session.Notice is { } notice)
        {
            var panel = Ui.Row(8);
            if (!notice.IsError) panel.Children.Add(Ui.Centered(Ui.Icon("IconCheckmark", "brand", "small")));
            var text = Ui.Named(Ui.Text(notice.Text, notice.IsError ? "critical" : ""), "ReviewNotice");
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(Ui.Centered(text));
            // Undo is offered only when the notice carries ids. Error notices carry none.
            if (notice.Ids.Count > 0)
                panel.Children.Add(Ui.Centered(Ui.Named(Ui.Button(Ui.Labeled("IconArrowUndo", "Undo"),
                    () => UndoAsync(notice.Ids), owner.Notify, "subtle"), "ReviewUndo")));
            left = panel;
        }
        else if (items.Count > 0)
        {
            left = Ui.Row(14,
                Hint("↑↓", "Move"), Hint("Enter", "Take"),
                Hint("E", "Change"), Hint("Backspace", "Not now"));
        }

        var close = Ui.Named(Ui.Button("Close", () => owner.Dialogs.Close()), "ReviewClose");
        close.MinWidth = 100;
        return Ui.Columns("*,Auto", 12, left is null ? null : Ui.Centered(left), close);
    }

    // MARK: List

    Control Body()
    {
        var handled = Handled;
        if (items.Count == 0 && handled.Count == 0)
        {
            var heading = loaded ? "Nothing to review" : "Reading agent logs…";
            var explanation = loaded
                ? Scope.IsWeek ? "No splits or untracked agent time on these days."
                : "No splits or untracked agent time on this day."
                : "Reading agent logs for these days.";
            var empty = Ui.Stack(6,
                Ui.Icon(loaded ? "IconCheckmarkCircleFilled" : "IconSparkle", "secondary", "large"),
                Ui.Text(heading, "bodyLarge"),
                Ui.Wrapped(explanation, "secondary"));
            foreach (Control c in empty.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)empty.Children[2]).TextAlignment = TextAlignment.Center;
            empty.Margin = new Thickness(48, 64);
            empty.Name = "ReviewEmpty";
            return empty;
        }

        var column = Ui.Stack(22);
        // The banner waits for the load, so a list that is still loading never reads as answered.
        if (loaded && items.Count == 0) column.Children.Add(AllDone());

        // Every day with a pending or a handled row, earliest first.
        var shownDays = items.Select(i => Time.Day(i.Start))
            .Concat(handled.Select(d => Time.Day(d.Item.Start))).Distinct().Order();
        foreach (DateOnly day in shownDays)
            column.Children.Add(DaySection(
                day,
                items.Where(i => Time.Day(i.Start) == day).ToList(),
                handled.Where(d => Time.Day(d.Item.Start) == day).ToList()));

        column.Margin = new Thickness(24, 18, 24, 20);
        var scroll = new ScrollViewer { Content = column, MaxHeight = 520 };
        // Moving between suggestions is a rebuild, and with it the scroll position: follow the selection
        // rather than leaving it wherever the page happened to be.
        Dispatcher.UIThread.Post(() =>
        {
            var current = column.GetLogicalDescendants().OfType<Control>()
                .FirstOrDefault(c => c.Name == "ReviewItem" && c.Tag as string == session.Selected);
            current?.BringIntoView();
        }, DispatcherPriority.Background);
        return scroll;
    }

    static Control AllDone()
    {
        // A Run shares the block's speech, so the words read in order and the answer beside them wraps to
        // the second line instead of leaving a gap the size of an empty cell.
        var sentence = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        sentence.Inlines!.Add(new Run("All done. ") { FontWeight = Avalonia.Media.FontWeight.SemiBold });
        var rest = new Run("Everything here is answered. You can undo until you close the review.");
        rest.Bind(TextElement.ForegroundProperty,
            sentence.GetResourceObservable("TextSecondaryBrush"), BindingPriority.LocalValue);
        sentence.Inlines.Add(rest);

        var panel = Ui.Columns("Auto,*", 10,
            Ui.Centered(Ui.Icon("IconCheckmarkCircleFilled", "brand")),
            sentence);
        var surface = new Border { Child = panel, Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) }
            .Res(Border.BackgroundProperty, "BrandTintBrush")
            .Res(Border.BorderBrushProperty, "BrandBrush");
        return Ui.Named(surface, "ReviewAllDone");
    }

    /// <summary>One day's strip, then its rows: suggestions (the editor's two-line rows), the finished ones,
    /// and the entries already in the log, drawn greyer so the eye follows the changes rather than the list.</summary>
    Control DaySection(DateOnly day, List<ReviewItem> dayItems, List<ReviewDone> dayDone)
    {
        var section = Ui.Stack(8);
        // Only the week view names each day, since the day view's title already does.
        if (Scope.IsWeek)
            section.Children.Add(Ui.Row(8,
                Ui.Text(Time.DayHeading(day), "strong"),
                dayItems.Count > 0 ? Ui.Centered(Ui.Text($"{dayItems.Count} to review", "secondary")) : null));
        section.Children.Add(Ui.Margin(Strip(day, dayItems), 0, 0, 0, 4));

        // Entries that a suggestion or a handled row already shows stay out of the context rows; the rest
        // is the day's other recorded time, there to be compared against.
        var start = Time.StartOf(day);
        var end = Time.StartOf(day.AddDays(1));
        var now = DateTimeOffset.UtcNow;
        // Includes the entries that handled changes added, so a new entry is not also listed as a
        // context row.
        var own = dayItems.Select(i => i.Entry?.Id).Concat(dayDone.Select(d => d.Item.Entry?.Id)).OfType<Guid>()
            .Concat(dayDone.SelectMany(d => d.Changes.SelectMany(c => c.Added))).ToHashSet();
        // Context rows appear only in the day view. An entry with no stop counts as running until
        // now.
        var context = Scope.IsWeek ? [] : owner.Entries
            .Where(e => e.Start < end && (e.Stop ?? now) > start && !own.Contains(e.Id)).ToList();

        // Suggestions, handled rows and context rows are merged in order of start time.
        foreach (var row in dayItems.Select(i => (starts: i.Start, view: Row(i)))
                     .Concat(dayDone.Select(d => (starts: d.Item.Start, view: DoneRow(d))))
                     .Concat(context.Select(e => (starts: e.Start, view: ContextRow(e))))
                     .OrderBy(r => r.starts))
            section.Children.Add(row.view);
        return section;
    }

    /// <summary>One suggestion: the editor's row, with Take and Change side by side. One click each;
    /// the children that need more (a project pick, the work fields) take <c>Change…</c> instead.</summary>
    Control Row(ReviewItem item)
    {
        bool selected = item.Id == session.Selected;
        // Every row waits during Take all, not only the ones being saved.
        bool wait = busy.Contains(item.Id) || takingAll;
        var hold = owner.Desktop.Hold(item);

        var swatch = new Border
        {
            Width = 4, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Stretch,
        };
        if (item.Entry is { } held && Ui.ProjectBrush(Catalog.Project(held.ProjectId)?.Color, 1) is { } brush)
            swatch.Background = brush;
        else Ui.Res(swatch, Border.BackgroundProperty, "DividerBrush");
        // The editor's own row, with what it says as an edit: what was there, then what it becomes.
        var words = Ui.Stack(8, Heading(item), ChangeLine(item), Detail(item, hold));

        var clock = Ui.Row(10,
            Ui.Text(Time.Span(item.Start, item.End), "secondary", "mono"),
            Ui.Text(Durations.Format((item.End - item.Start).TotalSeconds, DurationFormat.Hm), "strong", "mono"));
        clock.HorizontalAlignment = HorizontalAlignment.Right;

        var notNow = Ui.Named(Ui.Tip(Ui.Button("Not now", () => PutOff(item), "subtle"),
            "Leave it out of the review; nothing changes (Backspace)"), "ReviewNotNow");
        var actions = Ui.Row(6, notNow);
        // With no hold, the suggestion can be saved as offered, so Take is the main button.
        if (hold is null)
        {
            actions.Children.Add(Ui.Named(Ui.Tip(Ui.Button("Change…", () => Change(item)),
                "Open it in the editor with this filled in (E)"), "ReviewChange"));
            actions.Children.Add(Ui.Tip(Ui.Named(Ui.Button(owner.Splits.Action(item),
                () => TakeAsync(item), owner.Notify, "primary"), "ReviewTake"), "Save it as offered, with Undo (Enter)"));
        }
        else
        {
            // Emphasis moves to Change: one click cannot save this one.
            actions.Children.Add(Ui.Tip(Ui.Named(Ui.Button("Change…", () => Change(item), "primary"),
                "ReviewChange"), "One click can't save this; open it in the editor (Enter or E)"));
        }
        // All the row's buttons are disabled while it or Take all is saving.
        foreach (Control button in actions.Children) button.IsEnabled = !wait;
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var right = Ui.Stack(8, clock, actions);

        var grid = Ui.Columns("Auto,*,Auto", 12, swatch, words, right);
        var result = Ui.Named(new Border
        {
            Child = grid, Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(selected ? 1.5 : 1), Tag = item.Id,
            Opacity = wait ? 0.5 : 1,
        }.Res(Border.BorderBrushProperty, selected ? "BrandBrush" : "CardStrokeBrush")
            .Res(Border.BackgroundProperty, selected ? "BrandTintBrush" : "CardBackgroundBrush"), "ReviewItem");
        var card = Ui.Spoken(result,
            $"{(item.Entry is null ? "Untracked time" : "Split")}: {(item.Entry is { } e ? e.Description.Length == 0 ? "No description" : e.Description : "agents were at work")}, {Time.Span(item.Start, item.End)}. Becomes {OutcomeWords(owner.Splits.Outcomes(item))}.");
        // A press anywhere on the card selects it.
        card.PointerPressed += (_, _) => Select(item.Id);
        return card;
    }

    /// <summary>The row's heading: the description and the <i>current</i> project, the way an entry reads.</summary>
    Control Heading(ReviewItem item)
    {
        if (item.Entry is not { } entry)
            return Ui.Row(6, Ui.Text("Not tracked", "medium"), Ui.Text("· agents were at work", "secondary"));

        var label = Ui.Text(entry.Description.Length == 0 ? "No description" : entry.Description,
            "medium", entry.Description.Length == 0 ? "secondary" : "");
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        Control right = entry.IsSplit() ? SplitViews.Label(Catalog, entry.Parts())
            : SplitViews.ProjectOrNone(Catalog, entry.ProjectId, entry.TaskId);
        return Ui.Row(8, label, right);
    }

    /// <summary>What is there now and what it becomes, on one line that wraps: no project reads as
    /// "No project", with a tertiary dot, and a result that is several entries names each one's span.</summary>
    Control ChangeLine(ReviewItem item)
    {
        var results = owner.Splits.Outcomes(item);
        bool light = item is ReviewItem.Split { Offer: { Suggestion.Strength: SplitStrength.Light } };

        var line = new WrapPanel { Orientation = Orientation.Horizontal };
        void part(Control control) => line.Children.Add(Ui.Margin(control, 0, 1, 6, 1));
        part(Ui.Centered(Ui.Icon("IconSparkle", light ? "secondary" : "brand", "small")));

        // What is there now, struck through; without an entry, it says nothing was tracked.
        var total = (long)(item.End - item.Start).TotalSeconds;
        if (item.Entry is { } held)
        {
            if (held.IsSplit())
            {
                var was = held.Parts().ToList();
                var clocks = SplitMath.Allocate((long)Math.Round(total / 60.0), was.Select(p => p.Percent).ToArray());
                for (var i = 0; i < was.Count; i++)
                {
                    if (i > 0) part(Ui.Centered(Ui.Text("·", "tertiary")));
                    part(Piece(Catalog.Project(was[i].ProjectId)?.Color,
                        Catalog.Project(was[i].ProjectId)?.Name ?? "No project",
                        Durations.ShortClock(clocks[i] * 60), struck: true));
                }
            }
            else part(Piece(Catalog.Project(held.ProjectId)?.Color,
                Catalog.Project(held.ProjectId)?.Name ?? "No project", Durations.ShortClock(total), struck: true));
        }
        else part(Ui.Centered(Ui.Text("Nothing tracked", "secondary")));

        part(Ui.Centered(Ui.Spoken(Ui.Text("→", "secondary"), "becomes")));
        // Several results get a count. A single result with no entry behind it is labelled "New
        // entry".
        if (results.Count > 1)
            part(Ui.Centered(Ui.Text($"{results.Count} entries:", "secondary")));
        else if (item.Entry is null)
            part(Ui.Centered(Ui.Text("New entry", "secondary")));
        for (var i = 0; i < results.Count; i++)
        {
            var result = results[i];
            if (i > 0) part(Ui.Centered(Ui.Text("·", "tertiary")));
            for (var p = 0; p < result.Parts.Count; p++)
            {
                var (target, seconds) = result.Parts[p];
                if (p > 0) part(Ui.Centered(Ui.Text("·", "tertiary")));
                // A target with neither a project nor a repository reads "No project", with the
                // tertiary dot.
                var added = target.ProjectId != null || target.Repository != null;
                part(Piece(added ? SplitChips.ColorOf(owner, target) : null,
                    added ? EvidenceStrip.NameOf(owner, target) : "No project",
                    // A result carries its own slice of the day, so each one names it.
                    results.Count > 1 ? $"{Time.Clock(result.Start)}–{Time.Clock(result.End)}"
                        : Durations.ShortClock(seconds)));
            }
        }

        var wash = new Border { Child = line, Padding = new Thickness(10, 5), CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
        }.Res(Border.BackgroundProperty, "SubtleFillHoverBrush");
        return Ui.Named(wash, "ReviewChangeLine");
    }

    /// <summary>A dot, a name and a time: the change line's unit, struck through when it is what is
    /// there now.</summary>
    static Control Piece(string? color, string name, string time, bool struck = false)
    {
        var dot = Ui.Dot(color, 8);
        if (color is null) Ui.Res(dot, Ellipse.FillProperty, "TextTertiaryBrush");
        if (struck) dot.Opacity = 0.6;
        var label = Ui.Text(name, struck ? "secondary" : "medium");
        var clock = Ui.Text(time, "secondary", "mono");
        if (struck)
        {
            label.TextDecorations = [new TextDecoration { Location = TextDecorationLocation.Strikethrough }];
            clock.TextDecorations = [new TextDecoration { Location = TextDecorationLocation.Strikethrough }];
        }
        return Ui.Row(5, Ui.Centered(dot), Ui.Centered(label), Ui.Centered(clock));
    }

    /// <summary>How the voice reads the change (what it becomes, named as the finished entries are).</summary>
    string OutcomeWords(IReadOnlyList<ReviewResult> results)
    {
        // Each result is named by its first part only, followed by its span.
        if (results.Count > 1)
            return $"{results.Count} entries: {string.Join(", ", results
                .Select(r => $"{Name(r.Parts[0].Target)} {Time.Clock(r.Start)} to {Time.Clock(r.End)}"))}";
        return results.Count == 0 ? "" : string.Join(", ", results[0].Parts
            .Select(p => $"{Name(p.Target)} {Durations.ShortClock(p.Seconds)}"));

        string Name(SplitTarget target) => target.ProjectId is null && target.Repository is null
            ? "no project" : EvidenceStrip.NameOf(owner, target);
    }

    /// <summary>Why it needs more, or how the overlap is handled: the same words the editor gives.</summary>
    Control Detail(ReviewItem item, ReviewHold? hold)
    {
        var column = Ui.Stack(6);
        if (item is ReviewItem.Split { Offer.Suggestion: { } suggestion })
        {
            column.Children.Add(new EvidenceStrip(owner, suggestion)
                { MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left });
            if (suggestion.Strength == SplitStrength.Light)
                column.Children.Add(Ui.Wrapped($"The logs back this only lightly: {(int)Math.Round(suggestion.Coverage * 100)}% of the time, few prompts.", "caption", "secondary"));
            // A part whose repository has no project yet gets a link to choose one.
            foreach (var repository in suggestion.Parts.Where(p => p.Target.ProjectId == null && p.Target.Repository != null)
                         .Select(p => p.Target.Repository!))
            {
                var link = Ui.Tip(Ui.Button(
                    Ui.Row(4, Ui.Centered(Ui.Icon("IconLink", "small")), Ui.Text("Choose a project for " + repository.Name, "caption")), () => { }, "link"),
                    "It is remembered for your account, on the web too.");
                link.HorizontalAlignment = HorizontalAlignment.Left;
                // Picking a project links the repository. Picking none unlinks it.
                link.Click += (_, _) => PickerList.Show(link,
                    ProjectPicker.Create(owner, null, null,
                        async (project, _) =>
                        {
                            if (project is { } id) await owner.Splits.LinkAsync(repository, id);
                            else await RepositoryLinkButton.UnlinkAsync(owner, repository);
                        },
                        placeholder: $"Which project is {repository.Name} for?"));
                column.Children.Add(link);
            }
        }
        else if (item is ReviewItem.Drift { Offer: { } drift })
        {
            column.Children.Add(Ui.Wrapped($"{owner.Splits.Headline(drift.Drift)}.", "caption", "secondary"));
        }
        else if (item is ReviewItem.Untracked { Block.Stretch: { } stretch })
        {
            if (stretch.Unlinked > 0 && stretch.Projects is { Count: > 0 })
                column.Children.Add(Ui.Wrapped($"And {Durations.HoursMinutes(stretch.Unlinked / 1000.0)} in repositories without a project.", "caption", "secondary"));
        }
        if (hold?.Reason is { } reason)
            column.Children.Add(Ui.Named(Ui.Wrapped(reason, "caption", "secondary"), "ReviewReason"));
        return column;
    }

    /// <summary>What a row says once handled: the result and the button that takes it back. "Not now"
    /// gets the same row, without the tick and the card's background.</summary>
    Control DoneRow(ReviewDone done)
    {
        var item = done.Item;
        bool deferred = done.Outcome == ReviewOutcome.NotNow;
        var words = Ui.Row(8);
        if (!deferred) words.Children.Add(Ui.Centered(Ui.Icon("IconCheckmark", "brand", "small")));
        words.Children.Add(Ui.Centered(Ui.Text(done.Title, deferred ? "secondary" : "medium")));

        // The span and what it was; a materialisation keeps no entry to name, so its title says it all.
        if (done.Outcome != ReviewOutcome.Materialized || item is not ReviewItem.Untracked)
        {
            var line = Ui.Text($"{Time.Clock(item.Start)}–{Time.Clock(item.End)} · {(item.Entry is { } e ? e.Description.Length == 0 ? "No description" : e.Description : "Not tracked")}", "secondary");
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            words.Children.Add(Ui.Centered(line));
        }

        // A Changed outcome has no Undo button on its row.
        var undo = done.Outcome == ReviewOutcome.Changed ? (Control?)null
            : Ui.Spoken(Ui.Named(Ui.Button(Ui.Labeled("IconArrowUndo", "Undo"),
                () => UndoAsync([item.Id]), owner.Notify, "subtle"), "ReviewDoneUndo"), $"Undo: {done.Title}");
        var grid = Ui.Columns("*,Auto", 8, words, undo is null ? null : Ui.Centered(undo));
        var row = new Border
        {
            Child = grid, Padding = new Thickness(12, 4), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), Tag = item.Id,
        }.Res(Border.BorderBrushProperty, "CardStrokeBrush");
        // Deferred rows keep only the border, which sets them apart from taken ones.
        return Ui.Named(deferred ? row : row.Res(Border.BackgroundProperty, "CardBackgroundBrush"), "ReviewDone");
    }

    /// <summary>An entry already in the log (grey), so changes stand out against it.</summary>
    Control ContextRow(TimeEntryResponse entry)
    {
        var stripe = new Border
        {
            Width = 3, Height = 16, CornerRadius = new CornerRadius(1.5),
            Background = Ui.ProjectBrush(Catalog.Project(entry.ProjectId)?.Color, 0.5),
        };
        // Falls back to the divider colour when the project has no colour.
        if (stripe.Background is null) Ui.Res(stripe, Border.BackgroundProperty, "DividerBrush");
        string name = entry.Description.Length == 0 ? "No description" : entry.Description;
        var label = Ui.Text(name, "secondary");
        Control right = entry.IsSplit() ? SplitViews.Label(Catalog, entry.Parts())
            : SplitViews.ProjectOrNone(Catalog, entry.ProjectId, entry.TaskId);
        right.Opacity = 0.8;
        var grid = Ui.Columns("Auto,Auto,*,Auto", 12,
            Ui.Centered(stripe),
            Ui.Centered(label),
            Ui.Centered(right),
            Ui.Centered(Ui.Text(Time.Span(entry.Start, entry.Stop), "secondary", "mono")));
        grid.Margin = new Thickness(12, 2);
        return Ui.Named(grid, "ReviewContext");
    }

    /// <summary>One day as a bar: what was recorded and, over it, every suggestion. The hours it covers
    /// follow what is there, at least four of them, and nine to five when there is nothing.</summary>
    Control Strip(DateOnly day, List<ReviewItem> dayItems)
    {
        var start = Time.StartOf(day);
        var end = Time.StartOf(day.AddDays(1));
        var now = DateTimeOffset.UtcNow;

        // What was already in the log: coloured, so the suggestions stand out against it.
        var recorded = owner.Entries
            .Where(e => e.Start < end && (e.Stop ?? now) > start)
            .ToArray();
        var spans = recorded.Select(e => (from: e.Start, to: e.Stop ?? now))
            .Concat(dayItems.Select(i => (from: i.Start, to: i.End)))
            .ToArray();

        // The hours the bar covers: enough to hold both, from no earlier than midnight.
        var firstThing = spans.Length == 0 ? start.AddHours(9) : spans.Min(s => s.from);
        var lastThing = spans.Length == 0 ? firstThing.AddHours(8) : spans.Max(s => s.to);
        DateTimeOffset Hour(DateTimeOffset value, bool up)
        {
            var ticks = value.UtcTicks - value.UtcTicks % TimeSpan.TicksPerHour;
            if (up && ticks < value.UtcTicks) ticks += TimeSpan.TicksPerHour;
            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        var from = Hour(firstThing, false) < start ? start : Hour(firstThing, false);
        var to = Hour(lastThing, true) < from.AddHours(4) ? from.AddHours(4) : Hour(lastThing, true);
        var span = (int)(to - from).TotalHours;
        // Label every hour up to 6 hours, every 2 up to 12, and every 3 beyond. Example: 9 hours
        // gives labels every 2.
        int labelEvery = span > 12 ? 3 : span > 6 ? 2 : 1;
        double StripFraction(DateTimeOffset at) =>
            Math.Clamp((at - from).TotalSeconds / (to - from).TotalSeconds, 0, 1);

        var panel = new StripPanel { Height = 46 };
        panel.Add(new Border { CornerRadius = new CornerRadius(6) }.Res(Border.BackgroundProperty, "SubtleFillHoverBrush"),
            0, 1, 0, 30, false, 0);
        for (var hour = 0; hour <= span; hour += labelEvery)
        {
            var at = from.AddHours(hour);
            var tick = new Border { Width = 1 };
            panel.Add(Ui.Res(tick, Border.BackgroundProperty, "DividerBrush"),
                StripFraction(at), null, 0, 30, false, 0);
            var label = Ui.Text(Time.Clock(at), "caption", "tertiary", "mono");
            label.FontSize = 10;
            panel.Add(label, StripFraction(at), null, 32, 14, true, 0);
        }

        foreach (var entry in recorded)
        {
            var bar = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = Ui.ProjectBrush(Catalog.Project(entry.ProjectId)?.Color, 0.35),
            };
            if (bar.Background is null) Ui.Res(bar, Border.BackgroundProperty, "ChipBackgroundBrush");
            panel.Add(bar, StripFraction(entry.Start), StripFraction(entry.Stop ?? now), 6, 18, false, 2);
        }

        foreach (var item in dayItems)
        {
            bool selected = item.Id == session.Selected;
            var outline = new Rectangle
            {
                RadiusX = 4, RadiusY = 4, StrokeThickness = selected ? 2 : 1.25, Opacity = selected ? 1 : 0.85,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Name = "ReviewOutline", Tag = item.Id,
            }.Res(Shape.StrokeProperty, "BrandBrush").Res(Shape.FillProperty, "BrandTintBrush");
            // Dashed for untracked time: a suggestion, not yet an entry.
            if (item.Entry is null) outline.StrokeDashArray = [3, 2];
            // The span and what taking it does.
            ToolTip.SetTip(outline, $"{Time.Span(item.Start, item.End)}: {owner.Splits.Action(item)}");
            // Marked handled, so the press goes no further up the tree once it has selected.
            outline.PointerPressed += (_, e) => { Select(item.Id); e.Handled = true; };
            panel.Add(outline, StripFraction(item.Start), StripFraction(item.End), 2, 26, false, 4);
        }
        return Ui.Named(panel, "ReviewStrip");
    }

    // MARK: Keys

    /// <summary>Up and down move between suggestions, Ctrl with left or right pages, Enter takes, E changes,
    /// Backspace or Delete puts off.</summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        int at = items.FindIndex(i => i.Id == session.Selected);
        bool modified = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        switch (e.Key)
        {
            case Key.Left or Key.Right when modified:
                Move(e.Key == Key.Left ? -1 : 1);
                break;
            case Key.Up or Key.Down:
                // Up with nothing selected goes to the last suggestion. Moving past either end
                // does nothing.
                int next = e.Key == Key.Up ? (at < 0 ? items.Count : at) - 1 : at + 1;
                if (next < 0 || next >= items.Count) break;
                Select(items[next].Id);
                break;
            // Not awaited. TakeAsync reports its own errors through the notice.
            case Key.Enter when at >= 0: _ = TakeAsync(items[at]); break;
            // Ctrl+E is left to others.
            case Key.E when at >= 0 && !modified: Change(items[at]); break;
            case Key.Back or Key.Delete when at >= 0: PutOff(items[at]); break;
            // Other keys stay unhandled so they can reach the page's ancestors.
            default: return;
        }
        e.Handled = true;
    }

    public async Task TakeAsync(ReviewItem item)
    {
        // Ignored while this item or Take all is already saving.
        if (busy.Contains(item.Id) || takingAll) return;
        // What can't be saved as offered opens in the editor instead.
        if (owner.Desktop.Hold(item) is not null) { Change(item); return; }
        busy.Add(item.Id);
        // Redraws at once so the row shows as busy before the save starts.
        Render();
        try
        {
            // Through the desktop's cycle, which saves and refreshes, so the calendar follows.
            var change = await owner.Desktop.ApplyAsync(item);
            // A null change marks nothing, and the suggestion stays on the list.
            if (change is not null)
            {
                // The handled row keeps its Undo until the review closes.
                var did = owner.Desktop.Taken(item);
                session.Mark(item, ReviewOutcome.Taken, did, [change]);
                session.Notice = new ReviewNotice(did, [item.Id]);
            }
        }
        catch (Exception error)
        {
            session.Notice = new ReviewNotice(error.Message.Length > 0 ? error.Message : "Couldn't save it.",
                [], IsError: true);
        }
        finally
        {
            busy.Remove(item.Id);
            Render();
            // The row that held this button left the list: land where the work has got to, not at the top.
            Focus();
        }
    }

    /// <summary>Saves every suggestion on the page, each as offered and with its own entry, then says so
    /// with one Undo.</summary>
    public async Task TakeAllAsync(IReadOnlyList<ReviewItem> takeable)
    {
        // Counts every listed suggestion, including held ones, so whatever was neither saved nor
        // failed is reported as needing more. Example: 5 listed, 2 saved and 1 failed leaves 2.
        var waiting = items.Count;
        takingAll = true;
        busy.UnionWith(takeable.Select(i => i.Id));
        Render();
        var taken = new List<string>();
        int failed = 0;
        try
        {
            foreach (var item in takeable)
            {
                try
                {
                    // Through the desktop's cycle, for each one: that is what refreshes the calendar as the
                    // entries go in, rather than holding them until the page closes.
                    var change = await owner.Desktop.ApplyAsync(item);
                    if (change is null) continue;
                    session.Mark(item, ReviewOutcome.Taken, owner.Desktop.Taken(item), [change]);
                    taken.Add(item.Id);
                }
                catch (Exception) { failed++; }
            }
        }
        finally
        {
            // Always clears the busy state, even if the loop stopped early.
            busy.ExceptWith(takeable.Select(i => i.Id));
            takingAll = false;
            int left = waiting - taken.Count - failed;
            var summary = string.Join(" · ", new[]
            {
                taken.Count == 1 ? "Saved 1 suggestion" : $"Saved {taken.Count} suggestions",
                failed > 0 ? $"{failed} couldn't be saved" : null,
                left > 0 ? $"{left} {(left == 1 ? "needs" : "need")} a project or details" : null,
            }.OfType<string>());
            // The notice is an error only when nothing was saved and something failed. Its Undo
            // covers exactly the saved ids.
            session.Notice = new ReviewNotice(summary, taken, IsError: taken.Count == 0 && failed > 0);
            Render();
            Focus();
        }
    }

    /// <summary>Takes back the given decisions, in the order they were made.</summary>
    public async Task UndoAsync(IReadOnlyList<string> ids)
    {
        // Ids with no recorded decision are dropped. The rest are taken back in the order they
        // were made.
        var done = ids.Select(id => session.Done.GetValueOrDefault(id)).OfType<ReviewDone>()
            .OrderBy(d => d.Order).ToList();
        try
        {
            // Taken suggestions are undone through the desktop; a deferral by restoring it.
            await owner.Desktop.UndoTakesAsync(
                done.Where(d => d.Outcome == ReviewOutcome.Taken).SelectMany(d => d.Changes).ToList());
            foreach (var d in done.Where(d => d.Outcome == ReviewOutcome.NotNow)) owner.Splits.Restore(d.Item);
            // Decisions are forgotten only after the desktop undo succeeds. On failure, all of
            // them stay.
            foreach (var d in done) session.Done.Remove(d.Item.Id);
            session.Notice = null;
            // Return to what was undone (by its own time, not where it happened to sit in the list), so
            // what held the page is back in view rather than somewhere below.
            if (done.OrderBy(d => d.Item.Start).FirstOrDefault() is { } first) session.Selected = first.Item.Id;
        }
        catch (Exception error)
        {
            session.Notice = new ReviewNotice(
                error.Message.Length > 0 ? error.Message : "Couldn't undo.", [], IsError: true);
        }
        Render();
        Focus();
    }

    /// <summary>
    /// Closing with Changing hands the suggestion and the scope to the caller.
    /// </summary>
    void Change(ReviewItem item) => owner.Dialogs.Close(new Changing(item, Scope));

    void PutOff(ReviewItem item)
    {
        // Recorded in the session first, so Undo can restore it.
        session.Mark(item, ReviewOutcome.NotNow, "Not now");
        // Residuals have no verdict behind them: remember the deferral here or the next review
        // re-lists the same stretch of unexplained time.
        owner.Splits.PutOff(item);
        Render();
        Focus();
    }

    void Move(int steps)
    {
        // A week moves seven days from its first day, a day moves one.
        var target = Scope.Days[0].AddDays(steps * (Scope.IsWeek ? 7 : 1));
        session.Notice = null;
        Show(Scope.IsWeek ? ReviewScope.Week(target, Time) : ReviewScope.Day(target));
    }

    void SwitchTo(bool week)
    {
        if (week == Scope.IsWeek) return;
        // The same day expanded, anchored on the selected suggestion when there is one.
        var today = Time.Today();
        var anchor = items.FirstOrDefault(i => i.Id == session.Selected);
        // Keeps the selected suggestion's day. Without one, it keeps the latest shown day not
        // after today, falling back to the first shown day.
        var keep = anchor is not null ? Time.Day(anchor.Start)
            : Scope.Days.Where(d => d <= today).DefaultIfEmpty(Scope.Days[0]).Max();
        Show(week ? ReviewScope.Week(keep, Time) : ReviewScope.Day(keep));
    }

    void Show(ReviewScope scope)
    {
        Scope = scope;
        session.Selected = null; // its decisions remain: the page shows what was handled just now
        session.SelectedIndex = 0;
        // Not awaited. LoadAsync drops its result if the scope changes again before it finishes.
        _ = LoadAsync();
    }

    /// <summary>What the page closes with when a suggestion should open in the editor.</summary>
    public sealed record Changing(ReviewItem Item, ReviewScope Scope);
}
