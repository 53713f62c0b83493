/*
 * Builds the Timer page: a timer bar, an optional offer to read agent logs, a review card, and a
 * list of entries grouped by day under a total for the current week. Render throws away and
 * rebuilds the whole list from owner.Entries, keeping only days on or after loadedSince. While
 * building, it records the text blocks of running entries and of their day totals, so Tick can
 * update those labels without another render. Refresh and LoadWeekBeforeAsync both end in Render.
 * Each row opens the editor on a left-button release and carries a menu for continue, edit, split,
 * duplicate and delete.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Views;

/// <summary>
/// Do the work: what you are doing now, what it is costing, and the week behind you.
/// </summary>
public sealed class TimerView : UserControl, ILivePage
{
    private readonly MainWindow owner;
    private readonly TimerBar bar;

    private readonly StackPanel list;
    private readonly ContentControl reviewCard;
    /// <summary>
    /// Pairs each running entry's duration label with its entry. Row fills it during Render, Render
    /// clears it first, and Tick reads it.
    /// </summary>
    private readonly System.Collections.Generic.List<(TextBlock Text, TimeEntryResponse Entry)> runningDurations;
    /// <summary>
    /// Day-total labels for days that held a running entry at render time, so Tick can recompute
    /// just those sums.
    /// </summary>
    private readonly System.Collections.Generic.List<(TextBlock Text, DateOnly Day)> runningTotals;
    /// <summary>
    /// Earliest day shown. Entries in owner.Entries that start before it are hidden by Shown.
    /// </summary>
    private DateOnly loadedSince;

    public TimerView(MainWindow owner)
    {
        this.owner = owner;
        bar = new TimerBar(owner);
        list = new StackPanel { Spacing = 0 };
        reviewCard = new ContentControl();
        runningDurations = [];
        runningTotals = [];

        // Start of the current week minus 21 days, so the first view covers this week and the
        // three before it.
        loadedSince = owner.Time.WeekStartDay(owner.Time.Today()).AddDays(-21);

        // AgentLogsOffer is evaluated only here, not in Render, so a choice made in the card takes
        // effect the next time the view is constructed.
        var body = Ui.Stack(0,
            Ui.Margin(Ui.Text("Timer", "title"), 0, 0, 0, 16),
            bar,
            AgentLogsOffer(),
            reviewCard,
            Ui.Margin(list, 0, 16, 0, 0));
        body.Margin = new(32, 20, 32, 32);
        Content = new ScrollViewer { Content = body };
        // Fills the list and review card immediately, so the page is not empty before the first
        // Refresh.
        Render();
    }

    internal TimerBar Bar => bar;

    public void FocusDescription() => bar.FocusDescription();

    public Task StartAsync() => bar.StartAsync();

    public void Refresh()
    {
        bar.Refresh();
        Render();
    }

    public void Tick()
    {
        bar.Tick();
        // One timestamp for all labels, so the row clock and its day total agree within a tick.
        var now = DateTimeOffset.UtcNow;
        foreach (var (text, entry) in runningDurations)
            if (owner.Running?.Id == entry.Id)
                text.Text = Durations.Clock(entry.Seconds(now));
        // Each registered day is re-summed over all its shown entries at the same now, so stopped
        // entries on that day still count.
        foreach (var (text, day) in runningTotals)
            text.Text = owner.Time.Duration(DaySeconds(day, now));
    }

    /// <summary>
    /// Offered while agent logs exist on this PC and the user has not yet decided either way.
    /// </summary>
    private Control? AgentLogsOffer()
    {
        // Hidden once the user has chosen, if logs are already on, or if no logs were found.
        if (owner.Preferences.AgentLogsDecided ||
            owner.Preferences.AgentLogsEnabled ||
            !owner.Activity.HasLogs)
            return null;
        var turnOn = Ui.Button("Turn on", () =>
        {
            // Sets both flags in one copy of the preferences, so turning on also counts as a
            // decision.
            owner.SavePreferences(owner.Preferences with { AgentLogsEnabled = true, AgentLogsDecided = true });
            // The dialog is not awaited, so the button handler completes at once.
            _ = owner.ShowLogsFoundAsync();
            return Task.CompletedTask;
        }, owner.Notify, "primary");
        var notNow = Ui.Button("Not now", () =>
        {
            owner.SavePreferences(owner.Preferences with { AgentLogsDecided = true });
            return Task.CompletedTask;
        }, owner.Notify);
        var text = Ui.Stack(4,
            Ui.Text("Split parallel work between projects", "bodyLarge"),
            Ui.Wrapped($"Spindle can read {AgentLogFormat.Names} logs on this PC to notice when an " +
                $"entry's time went to more than one project, and offer to split it. Only times, " +
                $"folders and session titles are kept, and the logs stay on this PC.", "secondary"),
            Ui.Margin(Ui.Row(8, turnOn, notNow), 0, 6, 0, 0));
        var card = Ui.Card(Ui.Columns("Auto,*", 14,
            Ui.Icon("IconSparkle", "brand", "large"), text));
        card.Margin = new(0, 12, 0, 0);
        card.Name = "AgentLogsOffer";
        return card;
    }

    /// <summary>
    /// Filters by the entry's start day, so an entry that starts before loadedSince is hidden even
    /// if it runs past it.
    /// </summary>
    private IEnumerable<TimeEntryResponse> Shown() => owner.Entries
        .Where(e => owner.Time.Day(e.Start) >= loadedSince);

    /// <summary>
    /// Worked example: two shown entries on a day, of 600 and 900 seconds at now, give 1500.
    /// </summary>
    private double DaySeconds(DateOnly day, DateTimeOffset now) =>
        Shown().Where(e => owner.Time.Day(e.Start) == day).Sum(e => e.Seconds(now));

    private void Render()
    {
        var today = owner.Time.Today();
        // Requests split data for every day that has shown entries, plus today and the three days
        // before it. For example, Range(0, 4) yields offsets 0 to 3. The load is not awaited.
        if (owner.AgentLogsEnabled)
            owner.Splits.LoadAsync(owner.Splits.DaysOf(Shown())
                .Concat(Enumerable.Range(0, 4).Select(i => today.AddDays(-i))));
        reviewCard.Content = ReviewViews.Card(owner);
        // Review items are counted per start day. When agent logs are off, the map is empty, so no
        // day heading gets a review button.
        var counts = owner.AgentLogsEnabled
            ? owner.Desktop.Review(Shown().Select(e => owner.Time.Day(e.Start)).Distinct())
                  .GroupBy(i => owner.Time.Day(i.Start))
                  .ToDictionary(g => g.Key, g => g.Count())
            : new Dictionary<DateOnly, int>();
        // Both tracking lists are rebuilt from scratch. Otherwise Tick would keep writing to
        // labels from the previous render.
        runningDurations.Clear();
        runningTotals.Clear();
        list.Children.Clear();

        var now = DateTimeOffset.UtcNow;
        var time = owner.Time;
        var week = time.Week(time.Today());
        // Sums only entries whose start day falls in the current week. A running entry counts its
        // elapsed time up to now.
        var total = owner.Entries.Where(e => week.Contains(time.Day(e.Start))).Sum(e => e.Seconds(now));
        var totalText = Ui.Text(time.Duration(total), "strong", "mono");
        list.Children.Add(Ui.Margin(
            Ui.Columns("*,Auto,Auto", 6,
                Ui.Centered(Ui.Text("This week", "bodyLarge")),
                Ui.Centered(Ui.Text("Total", "secondary")),
                Ui.Centered(totalText)),
            4, 0, 4, 12));

        // Newest day first.
        var days = Shown().GroupBy(e => time.Day(e.Start))
            .OrderByDescending(g => g.Key).ToArray();

        // The empty-state card depends only on the current week. Older weeks can still be listed
        // below it.
        if (!days.Any(d => week.Contains(d.Key)))
        {
            var nothing = Ui.Text("Nothing tracked yet this week", "strong");
            var hint = Ui.Wrapped("Type what you are working on and press Enter to start. " +
                "To add time you forgot to track, switch to manual mode.", "secondary");
            nothing.TextAlignment = Avalonia.Media.TextAlignment.Center;
            hint.TextAlignment = Avalonia.Media.TextAlignment.Center;
            var empty = Ui.Stack(4, nothing, hint);
            empty.Margin = new(0, 12);
            list.Children.Add(Ui.Margin(Ui.Card(empty), 0, 0, 0, 16));
        }

        foreach (var day in days)
        {
            var dayTotal = Ui.Text(
                time.Duration(day.Sum(e => e.Seconds(now))),
                "strong",
                "mono");
            // The label is registered only if the day has a running entry, so other totals stay
            // fixed between renders.
            if (day.Any(e => e.IsRunning()))
                runningTotals.Add((dayTotal, day.Key));

            // Four columns: heading, an optional review button present only when counts has the
            // day, an empty stretch, and the day total pinned right.
            var head = Ui.Columns("Auto,Auto,*,Auto", 8,
                Ui.Centered(Ui.Text(time.DayHeading(day.Key), "strong")),
                counts.TryGetValue(day.Key, out var n) ? ReviewViews.DayButton(owner, n, ReviewScope.Day(day.Key)) : null,
                null,
                Ui.Centered(dayTotal));
            head.Margin = new(4, 8, 4, 8);
            list.Children.Add(head);

            var card = Ui.Stack(0);
            // Entries within a day are also newest first.
            var ordered = day.OrderByDescending(e => e.Start).ToArray();
            for (var i = 0; i < ordered.Length; i++)
            {
                // A divider goes before every row but the first, indented 16 on the left.
                if (i > 0) card.Children.Add(Ui.Margin(Ui.Divider(), 16, 0, 0, 0));
                card.Children.Add(Row(ordered[i]));
            }
            // One container, not one card per entry; clipped so the rows stay inside its edges.
            var outer = Ui.Card(card, "flush");
            outer.ClipToBounds = true;
            list.Children.Add(Ui.Margin(outer, 0, 0, 0, 12));
        }

        var button = Ui.Button("Load the week before", LoadWeekBeforeAsync, owner.Notify);
        var note = Ui.Text("Showing entries since " + time.LongDay(loadedSince), "caption", "secondary");
        var footer = Ui.Stack(6, button, note);
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        list.Children.Add(Ui.Margin(footer, 0, 8, 0, 0));
    }

    private async Task LoadWeekBeforeAsync()
    {
        // Fetches the seven days before loadedSince, from the start of the new first day to the
        // start of the old one. loadedSince moves only after the load succeeds, so a failed load
        // leaves the range unchanged.
        var from = loadedSince.AddDays(-7);
        await owner.LoadEntriesAsync(owner.Time.StartOf(from), owner.Time.StartOf(loadedSince));
        loadedSince = from;
        Render();
    }

    private Control Row(TimeEntryResponse entry)
    {
        var catalog = owner.Catalog;
        var time = owner.Time;
        // Lock status comes from the entry's start day. It adds the lock icon, blocks the split
        // chip, and turns Edit into View and disables Duplicate and Delete in the menu.
        var locked = owner.Rules.IsLocked(time.Day(entry.Start));
        var now = DateTimeOffset.UtcNow;

        // An empty description shows a placeholder in the secondary style instead of blank text.
        var description = Ui.Text(entry.Description.Length == 0 ? "No description" : entry.Description,
            entry.Description.Length == 0 ? "secondary" : "");
        var detail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // A split entry shows a label and a 56-wide meter built from its parts. Otherwise a
        // project label is shown only when the catalog finds the project.
        if (entry.IsSplit())
        {
            // The label is joined from the whole split — it IS the attribution, so three
            // parallel sessions must not show as one agent's project.
            detail.Children.Add(SplitViews.Label(catalog, entry.Parts()));
            var meter = SplitViews.Meter(catalog, entry.Parts(), 4);
            meter.Width = 56;
            detail.Children.Add(meter);
        }
        else if (catalog.Project(entry.ProjectId) is { } current)
        {
            detail.Children.Add(SplitViews.ProjectLabel(
                current, catalog.Task(entry.TaskId), catalog.Client(current.ClientId)));
        }
        // OfType drops tag ids whose catalog lookup yields no TagResponse, so unknown tags show no
        // chip.
        foreach (var tag in entry.TagIds.Select(catalog.Tag).OfType<TagResponse>())
            detail.Children.Add(Ui.Chip(tag.Name));

        // The detail line is passed only when it has children, so an entry with no project and no
        // tags shows only its description.
        var text = Ui.Stack(3, description, detail.Children.Count > 0 ? detail : null);

        var state = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        state.VerticalAlignment = VerticalAlignment.Center;
        if (locked)
            state.Children.Add(Ui.Tip(
                Ui.Centered(Ui.Icon("IconLockClosed", "secondary", "small")),
                "Locked"));
        // A proposal chip takes priority. The split chip appears only when there is no proposal
        // and the day is unlocked.
        var proposal = ProposalViews.Chip(owner, entry);
        if (proposal is not null)
            state.Children.Add(proposal);
        else if (!locked && SplitChips.ForEntry(owner, entry) is { } split)
            state.Children.Add(split);
        if (entry.AnyBillable())
            state.Children.Add(Ui.Tip(
                Ui.Centered(Ui.Icon("IconMoney", "secondary", "small")),
                "Billable"));
        state.Children.Add(Ui.Centered(Ui.Text(time.Span(entry.Start, entry.Stop), "secondary", "mono")));
        // A running entry shows the clock format in brand style. A stopped one shows the duration
        // format. The fixed width of 76 and right alignment keep the columns lined up.
        var durationText = entry.IsRunning()
            ? Ui.Text(Durations.Clock(entry.Seconds(now)), "strong", "mono", "brand")
            : Ui.Text(time.Duration(entry.Seconds(now)), "medium", "mono");
        durationText.Width = 76;
        durationText.TextAlignment = Avalonia.Media.TextAlignment.Right;
        if (entry.IsRunning())
            runningDurations.Add((durationText, entry));
        state.Children.Add(Ui.Centered(durationText));

        var play = Ui.IconButton("IconPlayFilled", "Continue",
            () => owner.ContinueAsync(entry),
            owner.Notify,
            "reveal", "small");
        play.Name = "Continue";
        play.Classes.Add("brandIcon");
        // Continuing an entry that is already running is disabled here and in the menu.
        play.IsEnabled = !entry.IsRunning();
        if (entry.IsRunning()) play.Opacity = 0; // The clock already shows it runs; still laid out, so the row does not shift.

        // The More button and the row's context menu each call Menu, so they get separate flyout
        // instances with the same items.
        var more = new Button
        {
            Content = Ui.Icon("IconMoreHorizontal"),
            Flyout = Menu(entry, locked),
        };
        var moreButton = Ui.Named(Ui.Spoken(
            Ui.Tip(Ui.Classed(more, "icon", "small", "reveal"), "More"), "More options"),
            "EntryMore");

        state.Children.Add(Ui.Row(0, play, moreButton));

        // The row is the whole card face: one PointerReleased opens the editor.
        var row = Ui.Classed(new Border
        {
            Child = Ui.Columns("*,Auto", 12, Ui.Centered(text), state),
        }, "listRow");
        row.ContextFlyout = Menu(entry, locked);
        row.Tag = entry.Id;
        // A release over a button inside the row belongs to that button, not to the editor.
        row.PointerReleased += async (_, e) =>
        {
            // Only a left-button release opens the editor. A right-click is left to the context
            // flyout.
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left) return;
            if (e.Source is Avalonia.Visual v && IsInsideButton(v)) return;
            await owner.EditAsync(entry);
        };

        return row;
    }

    // Walks up so a click on the Continue/More glyph, not just the button itself, is enough,
    // and stops at the row's own card so clicking empty card padding still opens the editor.
    private static bool IsInsideButton(Avalonia.Visual source)
    {
        for (Avalonia.Visual? current = source; current is not null; current = current.GetVisualParent())
        {
            if (current is Button) return true;
            if (current is Border { Classes.Count: > 0 } border && border.Classes.Contains("listRow")) return false;
        }
        return false;
    }

    private MenuFlyout Menu(TimeEntryResponse entry, bool locked)
    {
        var menu = new MenuFlyout();

        // A failing action is caught and shown through Notify, because the async Click handler has
        // no caller to receive the exception.
        void Add(string header, string icon, Func<Task> action, bool enabled = true)
        {
            var item = new MenuItem
            {
                Header = header,
                Icon = Ui.Icon(icon),
                IsEnabled = enabled,
            };
            item.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception e) { owner.Notify(e.Message); }
            };
            menu.Items.Add(item);
        }

        Add("Continue", "IconPlay", () => owner.ContinueAsync(entry), !entry.IsRunning());
        // Locked entries still open the editor, labelled View with an eye icon.
        Add(locked ? "View…" : "Edit…", locked ? "IconEye" : "IconEdit", () => owner.EditAsync(entry));
        if (!locked)
        {
            if (owner.Splits.Suggestion(entry) is not null)
                Add("Split as agents worked…", "IconSparkle", () => owner.Splits.ReviewAsync(entry));
            // The EditorStart flag is true only when the entry is not yet split.
            Add(entry.IsSplit() ? "Change split…" : "Split time…", "IconArrowSplit",
                () => owner.EditAsync(entry, initial: new EditorStart(!entry.IsSplit())));
        }
        // Disabled for running or locked entries.
        Add("Duplicate", "IconCopy", () => DuplicateAsync(entry), !entry.IsRunning() && !locked);
        menu.Items.Add(new Separator());
        Add("Delete…", "IconDelete", () => DeleteAsync(entry), !locked);
        return menu;
    }

    private async Task DuplicateAsync(TimeEntryResponse entry)
    {
        // Continuing(entry.Start) gives a copy starting at the original start. Restoring Stop
        // makes the duplicate cover the same span. The create runs inside owner.MutateAsync.
        await owner.MutateAsync(() => owner.CreateEntryAsync(
            entry.Continuing(entry.Start) with { Stop = entry.Stop }));
        owner.Notify("Time entry duplicated", NoticeKind.Success);
    }

    public async Task DeleteAsync(TimeEntryResponse entry)
    {
        // Measured at now, so a running entry reports its time so far.
        var amount = owner.Time.Duration(entry.Seconds(DateTimeOffset.UtcNow));
        var detail = entry.Description.Length == 0
            ? $"The entry and its {amount} will be removed."
            : $"“{entry.Description}” and its {amount} will be removed.";
        // If the user declines, the method returns with nothing deleted and no notice.
        if (!await owner.ConfirmAsync("Delete this time entry?", detail, "Delete", destructive: true))
            return;
        await owner.MutateAsync(() => owner.DeleteEntryAsync(entry));
        owner.Notify("Time entry deleted", NoticeKind.Success);
    }
}
