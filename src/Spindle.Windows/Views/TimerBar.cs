using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

// The Spindle toolbar. Stopped it holds a draft of a new timer: description, project,
// task, tags and billable. Running it shows the same controls, editable the same way.
public sealed class TimerBar : UserControl
{
    private readonly MainWindow owner;
    private readonly DescriptionField description;
    private readonly TextBox runningDescription = Ui.ClickToEdit(new TextBox());
    private readonly ContentControl fields = new();
    private readonly ContentControl trailing = new();
    private readonly ContentControl lead = new();
    private readonly TextBlock clock = Ui.Text("", "clock");
    private readonly Segmented mode;
    /// <summary>
    /// Id of the running entry whose description was last loaded into the box, so Refresh can tell
    /// a new timer from another refresh of the same one.
    /// </summary>
    private Guid? shownRunning;

    /// <summary>
    /// Held only while no timer runs. It is replaced, never edited in place, so Clear can compare
    /// the draft taken at start with the current one.
    /// </summary>
    public EntryDraft Draft { get; private set; } = new();

    // Preparing to add a manual entry: no timer, the manual mode selected.
    // Every other time the timer starts at once.
    private bool Manual => owner.Running == null && mode.Selected == 1;

    public TimerBar(MainWindow owner)
    {
        this.owner = owner;
        // Enter starts the timer unless a manual entry is being prepared; a picked
        // suggestion starts at once and clears the bar.
        description = new DescriptionField(owner,
            () =>
            {
                // In manual mode Enter does nothing here; the manual times add the entry.
                if (!Manual)
                    _ = StartSafelyAsync();
            },
            suggestion => _ = Run(() => owner.StartAsync(EntryParts.Starting(suggestion)), cleared: true));
        // Index 1 is Manual. The choice is saved in preferences and restores the selection on the
        // next start.
        mode = new Segmented([("Use timer", "Use timer"), ("Manual", "Manual")],
            owner.Preferences.ManualEntry ? 1 : 0,
            index => { owner.SavePreferences(owner.Preferences with { ManualEntry = index == 1 }); Refresh(); });

        // Enter saves the running description, Escape puts the saved one back; both un-focus.
        runningDescription.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                SaveRunningDescription();
                TopLevel.GetTopLevel(this)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // The text is put back before focus moves, so the LostFocus save finds no change
                // and sends nothing.
                runningDescription.Text = owner.Running?.Description ?? "";
                TopLevel.GetTopLevel(this)?.Focus();
                e.Handled = true;
            }
        };
        runningDescription.LostFocus += (_, _) => SaveRunningDescription();

        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                Ui.At(Ui.Centered(lead), 0, 0),
                Ui.At(Ui.Centered(fields), 1, 0),
                Ui.At(Ui.Centered(mode), 2, 0),
                Ui.At(Ui.Centered(trailing), 3, 0)
            }
        };
        Refresh();
    }

    // Moves the cursor into the description box, without selecting it.
    public void FocusDescription() =>
        Dispatcher.UIThread.Post(() => (owner.Running == null ? description.Box : runningDescription).Focus());

    public void Refresh()
    {
        var running = owner.Running;
        lead.Content = running != null ? runningDescription : description;
        // Only pull the text in from outside when the running entry changes or while its
        // box isn't being edited, otherwise a refresh overwrites what's being typed.
        if (running != null && (running.Id != shownRunning || !runningDescription.IsFocused))
            runningDescription.Text = running.Description;
        shownRunning = running?.Id;
        mode.IsVisible = running == null;
        fields.Content = FieldButtons(running);
        if (running != null)
            trailing.Content = RunningControls(running);
        else
            trailing.Content = Manual ? (manual ??= new ManualTimes(owner, this)) : StartControls();
        // The manual times take a line of their own under the bar, so the description keeps its width.
        Grid.SetRow(trailing, Manual ? 1 : 0);
        // Manual: row 1 spanning all four columns. Otherwise: row 0, last column only.
        Grid.SetColumn(trailing, Manual ? 0 : 3);
        Grid.SetColumnSpan(trailing, Manual ? 4 : 1);
        trailing.HorizontalAlignment = Manual ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        trailing.Margin = new Thickness(0, Manual ? 8 : 0, 0, 0);
        // Updates the clock now rather than up to a second later.
        Tick();
    }

    // Clock and Pomodoro's, every second.
    public void Tick()
    {
        var running = owner.Running;
        if (running != null)
            clock.Text = Durations.Clock(EntryParts.Seconds(running, DateTimeOffset.UtcNow));
        // The Pomodoro chip is reached through the trailing panel's Tag, set where that panel is
        // built.
        if (trailing.Content is Control t && t.Tag is PomodoroChip chip)
            chip.Tick();
    }

    // Pomodoro, an idle clock and Play on one line.
    private Control StartControls()
    {
        var idleClock = Ui.Text("0:00:00", "clock", "secondary");
        idleClock.Width = 90;
        idleClock.TextAlignment = TextAlignment.Right;
        // Read-only disables Start instead of hiding it, and the tooltip gives the reason.
        var readOnly = owner.ReadOnlyOrganization != null;
        var start = Ui.Tip(Ui.Spoken(Ui.Named(Ui.Button(
            Ui.Icon("IconPlayFilled"), StartAsync, owner.Notify, "start"), "StartTimer"), "Start timer"),
            readOnly ? "This workspace is read-only, so time can't be added or changed." : "Start timer");
        start.IsEnabled = !readOnly;

        var pomodoro = new PomodoroChip(owner);
        var stopped = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        stopped.Children.Add(pomodoro);
        stopped.Children.Add(Ui.Centered(idleClock));
        stopped.Children.Add(start);
        // Read back by Tick to drive the chip every second.
        stopped.Tag = pomodoro;
        return stopped;
    }

    private ManualTimes? manual;

    // Label, editable clock and stop.
    private Control RunningControls(TimeEntryResponse running)
    {
        // The same clock block is reused on every refresh, so its text keeps ticking through Tick.
        clock.Width = 90;
        clock.TextAlignment = TextAlignment.Right;
        // The clock is reused on every refresh, so it is taken from wherever it was
        // placed before.
        if (clock.Parent is Panel oldParent)
            oldParent.Children.Remove(clock);
        if (clock.Parent is ContentControl oldHost)
            oldHost.Content = null;
        var clockButton = new Button { Content = clock, Padding = new Thickness(4, 2) };
        var clockControl = Ui.Spoken(Ui.Tip(Ui.Classed(clockButton, "field"), "Change start time"), "Change start time");
        // Uses the entry captured at this render; a later Refresh rebuilds the button with the
        // current one.
        clockButton.Click += (_, _) => RunningStart.Show(clockButton, owner, running);
        var stop = Ui.Tip(Ui.Spoken(Ui.Named(Ui.Button(
            Ui.Icon("IconStopFilled"), () => owner.StopAsync(), owner.Notify, "stop"), "StopTimer"), "Stop timer"), "Stop timer");
        var pomodoro = new PomodoroChip(owner);
        var chips = SplitChips.ForRunning(owner, running);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Tag = pomodoro };
        if (SplitChips.EarlierStartChip(owner, running) is { } earlierSpan)
            panel.Children.Add(earlierSpan);
        panel.Children.Add(chips);
        panel.Children.Add(pomodoro);
        panel.Children.Add(clockControl);
        panel.Children.Add(stop);
        return panel;
    }

    // Chips for the project, tags and billable of the running timer or of the draft.
    private Control FieldButtons(TimeEntryResponse? running)
    {
        var catalog = owner.Catalog;
        var projectId = running?.ProjectId ?? Draft.ProjectId;
        // Unlike the project, a running entry with no task shows none rather than falling back to
        // the draft's task.
        var taskId = running == null ? Draft.TaskId : running.TaskId;
        var tagIds = running?.TagIds ?? Draft.TagIds;
        // Draft billable: its own choice if set, else the project's default. With no project, or
        // none in the catalog, it is off.
        var billable = running != null ? EntryParts.AnyBillable(running) : Draft.IsBillable ?? catalog.Project(Draft.ProjectId)?.IsBillable is true;

        Control projectButton;
        if (running != null && EntryParts.IsSplit(running))
        {
            // A split entry shows its split rather than the first part's project; opening
            // its editor is the only way to change them.
            var splitButton = new Button { Content = SplitViews.Label(catalog, EntryParts.Parts(running)), MaxWidth = 280 };
            var splitControl = Ui.Tip(Ui.Named(Ui.Classed(splitButton, "field"), "TimerProject"),
                "Split: " + catalog.Describe(EntryParts.Parts(running)) + ". Click to change it.");
            splitButton.Click += async (_, _) => await owner.EditAsync(running);
            projectButton = splitControl;
        }
        else
        {
            var project = catalog.Project(projectId);
            var projectContent = project == null ? Ui.Icon("IconFolder", "secondary")
                : SplitViews.ProjectLabel(project, catalog.Task(taskId), null);
            var projectLabel = project == null ? "Choose project" : "Project: " + project.Name;
            var pb = new Button { Content = projectContent, MaxWidth = 240 };
            var pbControl = Ui.Spoken(Ui.Tip(Ui.Named(Ui.Classed(pb, "field"), "TimerProject"), projectLabel), projectLabel);
            pb.Click += (_, _) => PickerList.Show(pbControl, ProjectPicker.Create(owner, projectId, taskId, SetProjectAsync,
                null, false, "Search projects, tasks or clients",
                running == null ? null : () => owner.EditAsync(running, null, null, false,
                    new EditorStart(true, null, null, null, null, null))));
            projectButton = pbControl;
        }

        var tagNames = string.Join(", ", tagIds.Select(id => catalog.Tag(id)?.Name).Where(n => n != null));
        Control tagsContent = tagIds.Length != 0
            ? Ui.Row(6, Ui.Centered(Ui.Icon("IconTag", "brand")), Ui.Centered(Ui.Text(tagNames, "brand")))
            : Ui.Icon("IconTag", "secondary");
        var tagsLabel = tagIds.Length == 0 ? "Choose tags" : "Tags: " + tagNames;
        var tb = new Button { Content = tagsContent, MaxWidth = 180 };
        var tags = Ui.Spoken(Ui.Tip(Ui.Named(Ui.Classed(tb, "field"), "TimerTags"), tagsLabel), tagsLabel);
        tb.Click += (_, _) => PickerList.Show(tags, TagPicker.Create(owner, tagIds, SetTagsAsync));

        // On and off differ in the icon's colour and a tinted background.
        var moneyButton = new Button { Content = Ui.Icon("IconMoney", billable ? "brand" : "secondary") };
        var money = Ui.Spoken(Ui.Tip(Ui.Named(Ui.Classed(moneyButton, "field"), "TimerBillable"),
            billable ? "Billable" : "Non-billable"), "Billable");
        if (billable)
            Ui.Res(money, BackgroundProperty, "BrandTintBrush");
        // Toggles against the value shown at render time.
        money.Click += async (_, _) => await SetBillableAsync(!billable);

        return Ui.Row(2, projectButton, tags, money);
    }

    private async Task SetProjectAsync(Guid? projectId, Guid? taskId)
    {
        if (owner.Running != null)
        {
            // Changing a timer's project changes its billable behaviour cloud-side:
            // sending the old value back reverted the project's default, so a
            // project that generates billable entries produced a non-billable one.
            var projectBillable = owner.Catalog.Project(projectId)?.IsBillable ?? owner.Running.IsBillable;
            await Run(() => owner.UpdateRunningAsync(r => r with
            {
                ProjectId = projectId, TaskId = taskId,
                IsBillable = projectBillable, Shares = []
            }));
        }
        else
        {
            // IsBillable back to null, so the draft follows the new project's default again.
            Draft = Draft with { ProjectId = projectId, TaskId = taskId, IsBillable = null };
            Refresh();
        }
    }

    private async Task SetTagsAsync(Guid[] tagIds)
    {
        if (owner.Running != null)
            await Run(() => owner.UpdateRunningAsync(r => r with { TagIds = tagIds }));
        else
        {
            Draft = Draft with { TagIds = tagIds };
            Refresh();
        }
    }

    private async Task SetBillableAsync(bool value)
    {
        if (owner.Running != null)
            await Run(() => owner.UpdateRunningAsync(r => r with
            {
                IsBillable = value,
                Shares = r.Shares?.Select(s => s with { IsBillable = value }).ToArray()
            }));
        else
        {
            Draft = Draft with { IsBillable = value };
            Refresh();
        }
    }

    // Saves the running entry's editable description when Enter or focus-out occurs.
    private void SaveRunningDescription()
    {
        if (owner.Running is not { } running)
            return;
        // Null text counts as empty. Unchanged text sends no update.
        var text = (runningDescription.Text ?? "").Trim();
        if (text == running.Description)
            return;
        _ = Run(() => owner.UpdateRunningAsync(r => r with { Description = text }));
    }

    public async Task StartAsync()
    {
        // Captured before the await, so Clear can keep anything picked or typed while the start
        // was in flight.
        var used = Draft;
        var usedDescription = description.Text.Trim();
        // Without a choice of its own the draft takes the project's billable default.
        await owner.StartAsync(new CreateTimeEntryRequest
        {
            Description = usedDescription,
            ProjectId = Draft.ProjectId,
            TaskId = Draft.TaskId,
            TagIds = Draft.TagIds,
            IsBillable = Draft.IsBillable ?? owner.Catalog.Project(Draft.ProjectId)?.IsBillable ?? false
        });
        // Not reached if the start throws, so the draft stays for another try.
        Clear(used, usedDescription);
    }

    /// <summary>
    /// Errors go to Notify instead of being lost in a discarded task.
    /// </summary>
    private Task StartSafelyAsync() => Run(() => StartAsync());

    public void Clear(EntryDraft used, string usedDescription)
    {
        // A draft changed during the start is left as is.
        if (Draft == used)
            Draft = new EntryDraft();
        // Likewise, text typed during the start stays in the box.
        if (description.Text.Trim() == usedDescription)
            description.Text = "";
        Refresh();
    }

    // What the description field currently holds, for the Edit entry window.
    public string DraftDescription => description.Text.Trim();

    private async Task Run(Func<Task> action, bool cleared = false)
    {
        try
        {
            await action();
            if (cleared)
            {
                description.Text = "";
                Draft = new EntryDraft();
                Refresh();
            }
        }
        catch (Exception exception)
        {
            owner.Notify(exception.Message);
        }
    }
}
