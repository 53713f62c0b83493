using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Platform;
using Spindle.Windows.Model;
using Spindle.Windows.Views;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Desktop;

/// What Spindle offers when a stopped entry turned out to span repositories that belong to
/// different projects.
public sealed record SplitOffer(TimeEntryResponse Entry, Spindle.Activity.SplitSuggestion Suggestion);

/// The desktop side of tracking: noticing time away, reminding to track, running focus intervals,
/// and offering to split or switch entries along the work the agents logged. Off-screen
/// notifications name the action; on screen the same actions can open the editors directly.
public sealed class DesktopService
{
    private readonly MainWindow owner;
    private readonly Func<TimeSpan?> idle;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly HashSet<Guid> switchesOffered = [];

    /// A stopped entry whose split is worth offering. The main window shows it until it is acted on.
    public SplitOffer? Offer { get; private set; }

    /// A timer whose attention has drifted off its usual projects for a while.
    public DriftOffer? DriftOffer { get; private set; }

    public event Action? OfferChanged;

    private bool asking;
    private string? lastInterval;
    private readonly HashSet<object> undone = [];
    private Guid? lastRunning;
    private DateTimeOffset? lastStop, lastReminder;
    private TimeEntryResponse? pausedEntry;
    private (Guid Project, DateTimeOffset Start)? remindedOf;
    private DateTimeOffset? awaySince;
    private DateTimeOffset dayReviewChecked = DateTimeOffset.MinValue;

    public DesktopService(MainWindow owner, Func<TimeSpan?>? idle = null)
    {
        this.owner = owner;
        this.idle = idle ?? (() => OperatingSystem.IsWindows() ? WindowsDesktop.GetIdleDuration() : null);
        timer.Tick += async (_, _) => await TickAsync();
        owner.Stopped += entry => OfferAfterStopAsync(entry);
    }

    public void Start() => timer.Start();
    public void Stop() => timer.Stop();

    /// One round of desktop surveillance: detect the running timer changing, the timer idling away,
    /// whether it is time to remind, and whether the tracked work spans more than one project.
    public async Task TickAsync(DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.UtcNow;
        if (owner.Me is null) return;
        RunningChanged(now);
        await IdleAsync(now);
        await RemindersAsync(now);
        await PomodoroAsync(now);
        await ChangeOfferAsync(now);
        await OfferDayReviewAsync(now);
        await owner.ActivitySync.TickAsync(now);
    }

    private void RunningChanged(DateTimeOffset now)
    {
        var current = owner.Running?.Id;
        if (current == lastRunning) return;
        if (lastRunning is not null && current is null) lastStop = now;
        lastRunning = current;
        if (current is null) return;
        // A timer is running, so the day is on track: bring nudges down.
        Toasts.Close(ToastKind.Reminder);
        owner.BreakEnds = null;
        pausedEntry = null;
    }

    private async Task IdleAsync(DateTimeOffset now)
    {
        var preferences = owner.Preferences;
        var running = owner.Running;
        if (running is null || !preferences.DetectIdle) { awaySince = null; return; }
        if (idle() is not { } away) return;
        if (awaySince is null && away.TotalMinutes >= preferences.IdleMinutes)
        {
            var left = now - away;
            awaySince = left > running.Start ? left : running.Start;
        }
        else if (awaySince is { } since && away.TotalSeconds < 5)
        {
            awaySince = null;
            await AskAboutTimeAwayAsync(running, since, now);
        }
    }

    /// Asks what happens to the time spent away, as a dialog rather than a push notification.
    public async Task AskAboutTimeAwayAsync(TimeEntryResponse running, DateTimeOffset since, DateTimeOffset now)
    {
        if (asking) return;
        asking = true;
        try
        {
            owner.Show();
            owner.WindowState = WindowState.Normal;
            owner.Activate();
            var minutes = (int)(now - since).TotalMinutes;
            var length = minutes >= 60 ? $"{minutes / 60}h {minutes % 60:00}m" : $"{minutes}m";
            var named = running.Description.Length == 0 ? "No description" : running.Description;
            var keep = Ui.Named(Ui.Button("Keep it", () => owner.Dialogs.Close("keep"), "primary"), "KeepAway");
            var discard = Ui.Named(Ui.Button("Discard it", () => owner.Dialogs.Close("discard")), "DiscardAway");
            var restart = Ui.Named(Ui.Button("Discard it and continue", () => owner.Dialogs.Close("continue")), "ContinueAway");
            var buttons = Ui.Row(8, restart, discard, keep);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            var body = Ui.Stack(12,
                Ui.Text($"You were away for {length}", "subtitle"),
                Ui.Wrapped($"Since {owner.Time.Clock(since)}, while “{named}” was running. What should happen to that time?"));
            body.Margin = new Thickness(24);
            var footer = Ui.Res(new Border { Child = buttons, Padding = new Thickness(24, 16) }, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
            var answer = await owner.Dialogs.ShowAsync(new DockPanel { Children = { Ui.Dock(footer, Dock.Bottom), body } }, 520);
            if (owner.Running?.Id != running.Id || answer is not ("discard" or "continue")) return;
            await owner.MutateAsync(() => owner.UpdateEntryAsync(owner.Running!, EntryParts.Request(owner.Running!) with { Stop = since }));
            if (answer is "continue") await owner.StartAsync(EntryParts.Continuing(running, DateTimeOffset.UtcNow));
        }
        catch (Exception error) { owner.Notify(error.Message); }
        finally { asking = false; }
    }

    private async Task RemindersAsync(DateTimeOffset now)
    {
        var preferences = owner.Preferences;
        // Hold off while the break Spindle planned for you goes on.
        if (!preferences.RemindToTrack || owner.BreakEnds is { } breaksAt && breaksAt > now) return;
        var schedule = new ReminderSchedule(preferences.ReminderDays, preferences.ReminderFrom, preferences.ReminderTo, preferences.ReminderEveryMinutes);
        (Guid Project, DateTimeOffset Start)? work = null;
        if (owner.Running is null && owner.AgentLogsEnabled && schedule.IsWorkingTime(now, owner.Time))
        {
            await owner.Splits.LoadAsync([owner.Time.Day(now)]);
            if (owner.Splits.OngoingUntracked(now) is { } stretch && stretch.Projects is [{ } project, ..])
                work = (project, DateTimeOffset.FromUnixTimeMilliseconds(stretch.Range.Start));
        }
        var unresolved = work is not null && work.Value.Start != remindedOf?.Start;
        if (!schedule.ShouldRemind(now, owner.Time, owner.Running is not null, idle()?.TotalSeconds ?? 0, unresolved ? null : lastReminder, unresolved ? null : lastStop)) return;
        lastReminder = now;
        remindedOf = work;
        if (work is { } found)
        {
            var name = owner.Catalog.Project(found.Project)?.Name ?? "a project";
            var clock = owner.Time.Clock(found.Start);
            Toasts.Show(ToastKind.Reminder,
                "Agents have been working in " + name + " since " + clock,
                $"Start {name} from {clock}?",
                [("Start from " + clock, StartRemindedWorkAsync), ("Not now", () => Task.CompletedTask)],
                owner.FocusNewEntryAsync);
        }
        else Toasts.Show(ToastKind.Reminder, "Are you tracking your time?", "Nothing is running. Start a timer to keep your day complete.",
            [("Start timer", () => owner.StartAsync(new CreateTimeEntryRequest()))], owner.FocusNewEntryAsync);
    }

    /// Starts a timer on the project the agents have been working in, dated back to when.
    public async Task StartRemindedWorkAsync()
    {
        if (owner.Running is not null || remindedOf is not { } work) return;
        var (project, since) = work;
        remindedOf = null;
        // Start works straight through a weekly lock, and a draft would wait behind the banner.
        if (owner.ReadOnlyOrganization is not null || owner.Rules.IsLocked(owner.Time.Day(since)))
        {
            await owner.StartAsync(new CreateTimeEntryRequest());
            return;
        }
        var id = Guid.NewGuid();
        var name = owner.Catalog.Project(project)?.Name ?? "the project";
        await owner.StartAsync(new CreateTimeEntryRequest
        {
            Id = id, ProjectId = project, IsBillable = owner.Catalog.Project(project)?.IsBillable ?? false, Start = since,
        });
        Saved("Started " + name + " from " + owner.Time.Clock(since), [new SavedChange(null, [id])]);
    }

    /// When a focus interval is done, says so, or stops the timer where the interval really ended
    /// and offers to go on once the break is over.
    private async Task PomodoroAsync(DateTimeOffset now)
    {
        var cycle = owner.Me?.Preferences;
        if (cycle is null || !cycle.PomodoroEnabled) { owner.BreakEnds = null; return; }
        if (owner.BreakEnds is { } ends && now >= ends)
        {
            owner.BreakEnds = null;
            var paused = pausedEntry; pausedEntry = null;
            Toasts.Show(ToastKind.BreakOver, "Break's over", paused is null ? "Ready for the next focus interval?" : $"Ready to continue “{(paused.Description.Length == 0 ? "No description" : paused.Description)}”?", [("Continue", () => paused is null ? owner.StartAsync(new CreateTimeEntryRequest()) : owner.ContinueAsync(paused))], owner.FocusNewEntryAsync);
        }
        if (owner.Running is not { } entry) return;
        var intervals = Pomodoro.Intervals((now - entry.Start).TotalSeconds, cycle.PomodoroMinutes);
        if (intervals <= 0) return;
        var reminder = $"{entry.Id}:{intervals}";
        if (reminder == lastInterval) return;
        lastInterval = reminder;
        var focus = cycle.PomodoroMinutes; var rest = cycle.PomodoroBreakMinutes;
        if (cycle.PomodoroAutoStop)
        {
            // Stop where the interval really ended, then rest and go again.
            pausedEntry = entry;
            owner.BreakEnds = now.AddMinutes(rest);
            var ended = entry.Start.AddMinutes(intervals * focus);
            await owner.StopAsync(ended < now ? ended : now);
            Toasts.Show(ToastKind.FocusDone, "Time for a break", $"{focus} minutes of focus done. The timer stopped; take {rest} minutes off.", []);
        }
        else Toasts.Show(ToastKind.FocusDone, "Time for a break", $"{focus} minutes of focus done. Take {rest} minutes off.", [("Stop timer", () => owner.StopAsync())]);
    }

    /// After a timer stops, checks whether the work it spanned is worth splitting, and surfaces it
    /// when this is a desktop session. The entry lands on the server through sync, which comes after
    /// the stop, so this waits for it to appear.
    public async Task OfferAfterStopAsync(TimeEntryResponse stopped)
    {
        if (!owner.AgentLogsEnabled) return;
        TimeEntryResponse? entry = null;
        for (var attempt = 0; attempt < 20 && entry is null; attempt++)
        {
            entry = owner.Entries.FirstOrDefault(e =>
                e.Start == stopped.Start && e.Stop == stopped.Stop && EntryParts.Projects(e).SequenceEqual(EntryParts.Projects(stopped)));
            if (entry is null) await Task.Delay(250);
        }
        if (entry is null) return;
        await owner.Splits.LoadAsync([owner.Time.Day(entry.Start), owner.Time.Day(entry.Stop!.Value)]);
        // An entry that is already split can only have drifted since.
        if (EntryParts.IsSplit(entry))
        {
            if (owner.Splits.Drift(entry) is not { } drift) return;
            DriftOffer = drift;
            OfferChanged?.Invoke();
            DispatcherTimer.RunOnce(() => { if (DriftOffer == drift) Withdraw(); }, TimeSpan.FromSeconds(45));
            if (!owner.IsActive && owner.Preferences.NotifySwitches) NotifyDrift(drift);
            return;
        }
        var suggestion = owner.Splits.Suggestion(entry);
        // Worth flagging only when the split is clear and every part names a project.
        if (suggestion is null || suggestion.Strength != Spindle.Activity.SplitStrength.Split || suggestion.Parts.Any(p => p.Target.ProjectId is null)) return;
        Offer = new SplitOffer(entry, suggestion);
        OfferChanged?.Invoke();
        // The offer withdraws itself after a while; off screen, a notification carries it.
        var offered = Offer;
        DispatcherTimer.RunOnce(() => { if (Offer == offered) Withdraw(); }, TimeSpan.FromSeconds(45));
        if (!owner.IsActive && owner.Preferences.NotifySwitches)
            Toasts.Show(ToastKind.SplitOffer, entry.Description.Length == 0 ? "Split the time?" : $"Split “{entry.Description}”?",
                $"Your agents worked on more than one project: {owner.Splits.Summary(suggestion, entry)}.",
                [(owner.Splits.Title(offered.Suggestion), () => TakeAsync(offered)), ("Keep as is", () => KeepAsync(offered))],
                () => ReviewAsync(offered));
    }

    public void Withdraw()
    {
        Offer = null;
        DriftOffer = null;
        OfferChanged?.Invoke();
        Toasts.Close(ToastKind.SplitOffer);
    }

    /// Splits the just-finished entry along the work it carried, if it still looks the same. When it
    /// still lacks something the rules ask for, the entry opens for review instead.
    public async Task TakeAsync(SplitOffer offer)
    {
        Withdraw();
        var entry = owner.Entries.FirstOrDefault(e => e.Id == offer.Entry.Id);
        if (entry is null || EntryParts.IsSplit(entry) || entry.ProjectId != offer.Entry.ProjectId) return;
        if (owner.Rules.Missing(entry.Description, entry.ProjectId, entry.TaskId, entry.TagIds, false,
            owner.Catalog.Project(entry.ProjectId), false).Count > 0)
            await owner.Splits.ReviewAsync(entry);
        else
            try { Saved(await owner.Splits.ApplyAsync(entry, offer.Suggestion)); }
            catch (Exception error) { owner.Notify(error.Message.Length > 0 ? error.Message : "Couldn't split the entry."); }
    }

    private void Saved(SplitTaken taken)
        => Saved(taken.Notice, [taken.Change]);

    /// The main window's notice at the top of the content area, which is also where the review and
    /// the split editor show theirs.
    private void Saved(string notice, IReadOnlyList<SavedChange> changes)
    {
        owner.Notices.Show(notice, NoticeKind.Success, ("Undo", () => UndoAsync(changes)));
        // The window may have moved to the tray, where only the notification can be answered.
        if (!owner.IsActive)
            Toasts.Show(ToastKind.SplitSaved, notice, "Undo puts the entry back as it was.",
                [("Undo", () => UndoAsync(changes))]);
    }

    /// Undoes a taken split or end-and-continue: puts the old entry back as it was and removes what
    /// took its place, both ways through the server. Withdraws the notification and the inline notice.
    public Task UndoAsync(SavedChange change) => UndoAsync([change]);

    private async Task UndoAsync(IReadOnlyList<SavedChange> changes)
    {
        Toasts.Close(ToastKind.SplitSaved);
        owner.Notices.Hide();
        if (!undone.Add(changes)) return;
        try
        {
            // Newest first: each change was taken over the one before it.
            foreach (var change in changes.Reverse()) await owner.Splits.UndoAsync(change);
            owner.Notify("Undone", NoticeKind.Success);
        }
        catch (Exception error)
        {
            // Not undone after all, so it can be tried again from the notice.
            undone.Remove(changes);
            owner.Notices.Show(error.Message.Length > 0 ? error.Message : "Couldn't undo.", NoticeKind.Error, ("Undo", () => UndoAsync(changes)));
        }
    }

    /// Leaves the entry whole and remembers so it is not offered again.
    public async Task KeepAsync(SplitOffer offer)
    {
        Withdraw();
        await owner.Splits.DismissAsync(offer.Entry);
    }

    /// Opens the entry for review so the user can split it there.
    public async Task ReviewAsync(SplitOffer offer)
    {
        Withdraw();
        owner.Show();
        owner.Activate();
        await owner.Splits.ReviewAsync(offer.Entry);
    }

    /// While a timer runs, keeps its statement current, tells once when a split timer's work has
    /// moved on, and offers to switch a timer whose agents have spent a while in another project
    /// since it began.
    private async Task ChangeOfferAsync(DateTimeOffset now)
    {
        if (!owner.AgentLogsEnabled || owner.Running is not { } running) return;
        owner.Splits.Statement(running, now);
        if (!owner.Preferences.NotifySwitches) return;
        if (EntryParts.IsSplit(running))
        {
            // Already split, and the work has moved on: say so once.
            await owner.Splits.LoadAsync([owner.Time.Day(now)]);
            if (owner.Running?.Id == running.Id
                && owner.Splits.Drift(running, now) is { } drift
                && owner.Preferences.SplitStatements.GetValueOrDefault(running.Id)?.Notified != true)
            {
                owner.Splits.MarkNotified(drift);
                NotifyDrift(drift);
            }
            return;
        }
        if (switchesOffered.Contains(running.Id)) return;
        await owner.Splits.LoadAsync([owner.Time.Day(now)]);
        if (owner.Splits.Suggestion(running) is { Stretches: [var first, var second] } suggestion
            && first.Target.ProjectId == running.ProjectId && second.Target.ProjectId is { } project
            // A few minutes elsewhere is not yet a switch.
            && now - DateTimeOffset.FromUnixTimeMilliseconds(second.Start) is { } spent && spent >= TimeSpan.FromMinutes(15))
        {
            switchesOffered.Add(running.Id);
            var named = owner.Catalog.Project(running.ProjectId)?.Name ?? "this project";
            var other = owner.Catalog.Project(project)?.Name ?? "another project";
            var began = DateTimeOffset.FromUnixTimeMilliseconds(second.Start);
            var offer = new SplitOffer(running, suggestion);
            Toasts.Show(ToastKind.SwitchOffer, $"Still on {named}?",
                $"Your agents have been working in {other} since {owner.Time.Clock(began)}. Switch the timer to {other} from then?",
                [("Switch to " + other, () => TakeAsync(offer)), ("Still on " + named, () => Task.CompletedTask)],
                () => ReviewAsync(offer));
        }
    }

    private void NotifyDrift(DriftOffer offer)
        => Toasts.Show(ToastKind.SwitchOffer, owner.Splits.Headline(offer.Drift), owner.Splits.Question(offer),
            [(owner.Splits.Title(offer.Drift), () => TakeAsync(offer)), ("Not now", () => NotNowAsync(offer))],
            () => ReviewAsync(offer));

    /// Ends the running timer where its attention moved and starts again there, on the project the
    /// agents used then.
    public async Task TakeAsync(DriftOffer offer)
    {
        Withdraw();
        Toasts.Close(ToastKind.SwitchOffer);
        owner.Splits.Answer(offer);
        // The entry may have changed since the offer was made: then it no longer applies.
        if (owner.Entries.FirstOrDefault(e => e.Id == offer.Entry.Id) is not { } entry
            || SplitAdvisor.PartsKey(EntryParts.Parts(entry)) != offer.Statement) return;
        // What the rules still ask for is filled in the editor instead of being guessed here.
        if (owner.Rules.Missing(entry.Description, entry.ProjectId, entry.TaskId, entry.TagIds, true, owner.Catalog.Project(entry.ProjectId),
            SplitMath.DescribesParts(entry)).Count > 0)
            await owner.EditAsync(entry);
        else
            try { Saved(await owner.Splits.EndAndContinueAsync(entry, offer.Drift)); }
            catch (Exception error) { owner.Notify(error.Message.Length > 0 ? error.Message : "Couldn't change the entry."); }
    }

    /// Settles it for now without ending the timer.
    public Task NotNowAsync(DriftOffer offer)
    {
        Withdraw();
        Toasts.Close(ToastKind.SwitchOffer);
        owner.Splits.Answer(offer);
        return Task.CompletedTask;
    }

    /// Opens the running timer so the user can decide there, where the descriptions are.
    public async Task ReviewAsync(DriftOffer offer)
    {
        await NotNowAsync(offer);
        owner.Show();
        owner.Activate();
        if (owner.Entries.FirstOrDefault(e => e.Id == offer.Entry.Id) is { } entry) await owner.EditAsync(entry);
    }

    /// Starts the running timer earlier, when another project fills its start better.
    public async Task TakeAsync(EarlierStart offer)
    {
        var running = owner.Running;
        // The running timer may have moved on since the question was asked: then the offer no longer applies.
        if (running is null || running.Id != offer.Entry.Id || running.Start != offer.Entry.Start || owner.Rules.IsLocked(owner.Time.Day(offer.Start))) return;
        try
        {
            var project = owner.Catalog.Project(offer.FillsProjectId);
            if (project is not null && running.ProjectId is null)
                await owner.UpdateRunningAsync(r => r with { Start = offer.Start, ProjectId = project.Id, TaskId = null, IsBillable = project.IsBillable, Shares = [] });
            else
                await owner.UpdateRunningAsync(r => r with { Start = offer.Start });
            Saved($"{(project is null || running.ProjectId is not null ? "Started at" : $"Started {project.Name} at")} {owner.Time.Clock(offer.Start)}", [new SavedChange(running, [])]);
        }
        catch (Exception error) { owner.Notify(error.Message.Length > 0 ? error.Message : "Couldn't change the start."); }
    }

    /// Everything recorded in the days given worth a second look, with the agents' pending
    /// proposals counted as tracked time.
    public List<ReviewItem> Review(IEnumerable<DateOnly> days)
        => owner.Splits.Review(days, Proposed());

    public List<ReviewItem> Review(DateOnly day) => Review([day]);

    /// The untracked blocks in the days given, with the agents' pending proposals counted as tracked time.
    public List<UntrackedBlock> Untracked(IEnumerable<DateOnly> days)
        => owner.Splits.Untracked(days, Proposed());

    /// The agents' still-pending proposals, as the time ranges they would cover.
    private List<Spindle.Activity.TimeRange> Proposed()
        => owner.Proposals.Pending.Select(owner.Proposals.Request).Where(p => p.Start is not null && p.Stop is not null)
            .Select(p => new Spindle.Activity.TimeRange(p.Start!.Value.ToUnixTimeMilliseconds(),
                Math.Max(p.Start.Value.ToUnixTimeMilliseconds(), p.Stop!.Value.ToUnixTimeMilliseconds())))
            .ToList();

    /// Fetches what a review of these days needs. A day's changes are read against the entries
    /// around it, so the entries of the neighbouring days are loaded too.
    public async Task LoadReviewAsync(IReadOnlyList<DateOnly> days)
    {
        if (days.Count == 0) return;
        await owner.LoadEntriesAsync(owner.Time.StartOf(days.Min().AddDays(-1)), owner.Time.StartOf(days.Max().AddDays(2)));
        await owner.Splits.LoadAsync(days);
    }

    /// Takes the change a review row describes. True when the item needed nothing more — taken or
    /// not — and the queue should move on; false when details are still missing and the user still
    /// has to decide.
    public async Task<bool> TakeAsync(ReviewItem item)
    {
        try
        {
            var applied = await ApplyAsync(item);
            if (applied is not null)
            {
                Saved(Taken(item), [applied]);
                return true;
            }
            if (NeedsDetails(item)) return false;
        }
        catch (Exception error) { owner.Notify(error.Message.Length > 0 ? error.Message : "Couldn't save it."); }
        return true;
    }

    public async Task UndoTakesAsync(IReadOnlyList<SavedChange> changes)
    {
        if (!undone.Add(changes)) return;
        foreach (var change in changes.Reverse()) await owner.Splits.UndoAsync(change);
    }

    /// Opens the editor for what a row describes.
    public async Task<bool> ChangeAsync(ReviewItem item)
    {
        switch (item)
        {
            case ReviewItem.Split split when owner.Entries.FirstOrDefault(e => e.Id == split.Offer.Entry.Id) is { } entry:
                var take = owner.Splits.Take(split.Offer.Suggestion, entry.TaskId, entry.IsBillable, entry.ProjectId);
                return await owner.EditAsync(entry, null, null, false, new EditorStart(Stretches: take?.Stretches, Parts: take?.Stretches is null ? take?.Parts : null));
            case ReviewItem.Drift drift when owner.Entries.FirstOrDefault(e => e.Id == drift.Offer.Entry.Id) is { } entry:
                return await owner.EditAsync(entry);
            case ReviewItem.Untracked untracked:
                return await owner.Splits.EditAsync(untracked.Block);
        }
        return false;
    }

    /// The reason a row cannot be taken from the review yet, shown instead of its actions.
    public ReviewHold? Hold(ReviewItem item)
    {
        // A split that leaves a part without a project can't be taken from here.
        if (item is ReviewItem.Split { Offer.Suggestion.Parts: var parts } && parts.Any(p => p.Target.ProjectId is null))
            return new ReviewHold(null);
        if (item is ReviewItem.Untracked { Block.Stretch.Projects.Count: 0 })
            return new ReviewHold("In repositories without a project. Change… to choose one.");
        return Needs(item) is { } need ? new ReviewHold(need + ". Change… to add it.") : null;
    }

    /// What information is still needed to apply a row, as the rule reads aloud.
    private string? Needs(ReviewItem item) => item switch
    {
        ReviewItem.Untracked block => owner.Splits.Needs(block.Block),
        ReviewItem.Drift drift when owner.Entries.FirstOrDefault(e => e.Id == drift.Offer.Entry.Id) is { } entry
            => owner.Splits.Needs(entry.Description, entry.ProjectId, entry.TaskId, entry.TagIds, EntryParts.Parts(entry),
                SplitMath.DescribesParts(entry)),
        ReviewItem.Split split when owner.Entries.FirstOrDefault(e => e.Id == split.Offer.Entry.Id) is { } entry
            => owner.Splits.Take(split.Offer.Suggestion, entry.TaskId, entry.IsBillable, entry.ProjectId) is { } take
                ? take.Stretches is { Length: > 1 } stretches
                    ? stretches.Select(s => s.Item1).Distinct().Select(id => owner.Splits.Needs(
                        entry.Description, id, take.Parts?.FirstOrDefault(p => p.ProjectId == id)?.TaskId, entry.TagIds, null, false)).FirstOrDefault(n => n is not null)
                    : owner.Splits.Needs(entry.Description, entry.ProjectId, entry.TaskId, entry.TagIds, take.Parts, false)
                : null,
        _ => null,
    };

    private bool NeedsDetails(ReviewItem item)
        => item is ReviewItem.Untracked { Block.Stretch.Projects.Count: 0 } || Needs(item) is not null;

    /// Splits the entry a review row observed, or answers the drift, without opening the editor.
    /// Null when there is nothing to apply.
    public async Task<SavedChange?> ApplyAsync(ReviewItem item)
    {
        if (Hold(item) is not null) return null;
        switch (item)
        {
            case ReviewItem.Split split:
            {
                var offer = split.Offer;
                if (owner.Entries.FirstOrDefault(e => e.Id == offer.Entry.Id) is not { } entry || EntryParts.IsSplit(entry)
                    || entry.ProjectId != offer.Entry.ProjectId || entry.Start != offer.Entry.Start || entry.Stop != offer.Entry.Stop) return null;
                return (await owner.Splits.ApplyAsync(entry, offer.Suggestion)).Change;
            }
            case ReviewItem.Drift drift:
            {
                var offer = drift.Offer;
                if (owner.Entries.FirstOrDefault(e => e.Id == offer.Entry.Id) is not { } entry || SplitAdvisor.PartsKey(EntryParts.Parts(entry)) != offer.Statement) return null;
                var taken = await owner.Splits.EndAndContinueAsync(entry, offer.Drift);
                owner.Splits.Answer(offer);
                return taken.Change;
            }
            case ReviewItem.Untracked block:
                if (owner.Splits.Requests(block.Block) is not { } requests) return null;
                await owner.MutateAsync(async () => { foreach (var request in requests) await owner.CreateEntryAsync(request); });
                return new SavedChange(null, [.. requests.Select(r => r.Id!.Value)]);
        }
        return null;
    }

    /// A sentence about what taking a row did.
    public string Taken(ReviewItem item) => item switch
    {
        ReviewItem.Drift { Offer.Drift.Joined: null } drift => "Split ended at " + owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(drift.Offer.Drift.At)),
        ReviewItem.Drift drift => $"Added {owner.Catalog.Project(drift.Offer.Drift.Joined)?.Name ?? "the project"} from {owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(drift.Offer.Drift.At))}",
        ReviewItem.Untracked block => $"Added {(block.Block.Stretch.Projects.Count > 0 ? owner.Catalog.Project(block.Block.Stretch.Projects[0])?.Name : null) ?? "an entry"} {owner.Time.Clock(block.Block.Start)}–{owner.Time.Clock(block.Block.End)}",
        _ => "Split saved"
    };

    /// Offers once to look the day over, when a working day with something worth a second look has ended.
    private async Task OfferDayReviewAsync(DateTimeOffset now)
    {
        var preferences = owner.Preferences;
        if (!preferences.NotifyDayReview || !preferences.NotifySwitches
            || !owner.AgentLogsEnabled || now - dayReviewChecked < TimeSpan.FromMinutes(10)) return;
        var schedule = new ReminderSchedule(preferences.ReminderDays, preferences.ReminderFrom, preferences.ReminderTo, preferences.ReminderEveryMinutes);
        if (schedule.EndedWorkingDay(now, owner.Time) is not { } day || preferences.DayReviewOffered == $"{day:yyyy-MM-dd}") return;
        dayReviewChecked = now;
        await owner.Splits.LoadAsync([day]);
        var items = Review([day]);
        if (items.Count == 0 || owner.Preferences.DayReviewOffered == $"{day:yyyy-MM-dd}") return;
        owner.SavePreferences(owner.Preferences with { DayReviewOffered = $"{day:yyyy-MM-dd}" });
        Toasts.Show(ToastKind.DayReview, $"Today: {items.Count} to review", ReviewItem.Breakdown(items) + ".",
            [("Review", () => owner.OpenReviewAsync(ReviewScope.Day(day)))], () => owner.OpenReviewAsync(ReviewScope.Day(day)));
    }
}
