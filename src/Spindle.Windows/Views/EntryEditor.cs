/*
 * A dialog body for adding, editing, stopping or just viewing one time entry. The constructor
 * seeds the state from a proposal, a draft, the existing entry or defaults, in that order of
 * preference, then builds a layout whose picker area RenderFields and RenderSuggestion rebuild
 * after every change of project, tags, split or stretches. The time can stay with one project, be
 * split by percentage through a SplitEditor, or become consecutive separate entries held in
 * stretches. Clock fields commit into startValue and endValue through Read. SaveAsync validates,
 * then writes through SaveOneAsync or SaveSeparatelyAsync inside owner.MutateAsync and closes the
 * dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Views;

public sealed class EntryEditor : UserControl
{
    private const string UnreadableTime = "Enter a time such as 930 or 9:30.";

    private readonly MainWindow owner;
    private readonly TimeEntryResponse? entry;
    /// <summary>
    /// True when the editor opened to collect required details before a running timer stops; it
    /// relabels the title and the save button, and that button then stops as it saves.
    /// </summary>
    private readonly bool stopping;
    /// <summary>
    /// Fixed in the constructor; when true the form is disabled, the buttons shrink to Done, and no
    /// split or suggestion is offered.
    /// </summary>
    private readonly bool locked;

    // The fields we read at save time.
    private readonly TextBox description;
    private readonly FormField descriptionField;
    // Hidden while each project of a split carries its own description.
    private readonly StackPanel descriptionArea;
    private readonly ContentControl reachSlot;
    private readonly ContentControl projectSlot;
    private readonly ContentControl tagSlot;
    private readonly ContentControl splitSlot;
    private readonly ContentControl suggestionSlot;
    private readonly Grid pickers;
    private readonly ToggleSwitch billable;
    private readonly DayField day;
    private readonly ClockField start;
    private readonly ClockField end;
    private readonly TextBox duration;
    private readonly TextBlock timeError;
    private readonly ContentControl banner;
    private readonly DispatcherTimer ticking;
    /// <summary>
    /// Project, task and tags chosen outside a split; a split's largest share overrides project and
    /// task at save time.
    /// </summary>
    private Guid? projectId;
    private Guid? taskId;
    private Guid[] tagIds;
    /// <summary>
    /// The committed times; endValue is null only for a running entry, which also leaves the end
    /// clock field null.
    /// </summary>
    private DateTimeOffset startValue;
    private DateTimeOffset? endValue;
    /// <summary>
    /// Non-null while the time is split by percentage; set by ShowSplit and cleared when the split
    /// collapses to one part.
    /// </summary>
    private SplitEditor? split;
    private FormField? splitField;
    // The time as separate entries: each project with the moment its entry starts.
    private (Guid ProjectId, DateTimeOffset At)[]? stretches;
    private FormField? projectField;
    private FormField? tagField;
    /// <summary>
    /// Guards SaveAsync against a second save starting while one is awaiting the server.
    /// </summary>
    private bool saving;
    // Set when the editor shows a proposed entry or change.
    private readonly TimeEntryRequest? proposed;
    /// <summary>
    /// Passed to the dialog on close, so the caller can tell whether anything was written.
    /// </summary>
    public bool Saved { get; private set; }

    // The entry this editor wrote, so it can keep working on it: a second save
    // then edits this entry instead of adding a copy of it. Null until a save
    // that wrote one.
    public Guid? SavedEntryId { get; private set; }

    /// <summary>
    /// An entry to edit, or a new one from <paramref name="from"/> to <paramref name="to"/>; stopping asks
    /// for what the workspace requires before the running timer stops. The start says how it opens.
    /// </summary>
    public EntryEditor(MainWindow owner, TimeEntryResponse? entry, DateTimeOffset? from = null, DateTimeOffset? to = null,
        bool stopping = false, EditorStart? initial = null)
    {
        this.owner = owner;
        this.entry = entry;
        this.stopping = stopping;
        // From here the order is proposal, then draft, then the existing entry, then defaults; a
        // proposal wins even where its value is null.
        initial ??= new EditorStart();
        proposed = initial.Proposed;
        var time = owner.Time;
        var draft = initial.Draft;
        var now = DateTimeOffset.UtcNow;

        // A new entry with no times defaults to the hour before now, floored: at 14:27 it runs
        // from 13:20 to 14:20.
        startValue = from ?? proposed?.Start ?? entry?.Start ?? Floor(now.AddHours(-1));
        // A running entry has no Stop, so endValue stays null and the editor treats the entry as
        // still running.
        endValue = to ?? (proposed is not null ? proposed.Stop : entry is not null ? entry.Stop : Floor(now));
        projectId = proposed is not null ? proposed.ProjectId : draft?.ProjectId ?? entry?.ProjectId;
        taskId = proposed is not null ? proposed.TaskId : draft is not null ? draft.TaskId : entry?.TaskId;
        // A draft's tags count only when it has some, so an empty draft list does not hide the
        // entry's tags.
        tagIds = proposed?.TagIds ?? (draft?.TagIds is { Length: > 0 } drafted ? drafted : null) ?? entry?.TagIds ?? [];
        // New entries are locked only by a read-only organization; existing ones also when the
        // rules lock the day they start on.
        locked = owner.ReadOnlyOrganization is not null || entry is not null && owner.Rules.IsLocked(time.Day(entry.Start));

        description = Ui.Named(new TextBox
        {
            Text = proposed?.Description ?? initial.Description ?? entry?.Description ?? "",
            PlaceholderText = "What did you work on?",
        }, "EditorDescription");
        descriptionField = new FormField(Label("Description", owner.Rules.Settings.RequireDescription),
            DescriptionCompletion.Attach(owner, description, () => projectId));
        reachSlot = new ContentControl { IsVisible = false };
        descriptionArea = Ui.Stack(6, descriptionField, reachSlot);
        projectSlot = new ContentControl();
        tagSlot = new ContentControl();
        splitSlot = new ContentControl();
        suggestionSlot = new ContentControl();
        banner = new ContentControl();
        pickers = new Grid { ColumnSpacing = 12 };
        billable = Ui.Named(new ToggleSwitch
        {
            OnContent = "Billable",
            OffContent = "Not billable",
            IsChecked = proposed?.IsBillable ?? draft?.IsBillable ?? entry?.IsBillable ?? owner.Catalog.Project(projectId)?.IsBillable ?? false,
        }, "EditorBillable");
        day = new DayField(time.Day(startValue), owner.Rules.FirstOpenDay);
        start = Ui.Named(new ClockField(time, time.ClockField(startValue)), "EditorStart");
        // No end field for a running entry; the layout shows a disabled "Running" box in its
        // place.
        end = endValue is { } ending ? Ui.Named(new ClockField(time, time.ClockField(ending)), "EditorEnd") : null!;
        duration = Ui.Named(Ui.Classed(new TextBox { Width = 84, HorizontalContentAlignment = HorizontalAlignment.Center }, "mono"), "EditorDuration");
        timeError = Ui.Named(Ui.Wrapped("", "caption", "critical"), "EditorTimeError");
        timeError.IsVisible = false;
        ticking = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each second a running entry's duration is refreshed, and the split editor is ticked so
        // its shares follow the growing time.
        ticking.Tick += (_, _) => { if (endValue is null) ShowDuration(); split?.Tick(); };

        day.Changed += ChangeDay;
        start.Committed += _ => CommitStart();
        if (end is not null) end.Committed += _ => CommitEnd();
        duration.LostFocus += (_, _) => CommitDuration();
        duration.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitDuration(); };

        // A proposal needs at least two shares to count as a split; otherwise the caller's parts
        // or the entry's own split parts are used, the latter only when nothing is proposed.
        var shares = proposed?.Shares is { Length: > 1 } proposedShares
            ? [.. proposedShares.Select(s => new SplitPart(s.ProjectId, s.TaskId, s.IsBillable ?? false, s.Percent, s.Description))]
            : initial.Parts ?? (entry is not null && proposed is null && entry.IsSplit() ? entry.Parts() : null);
        // Separate stretches win over split shares, and an explicit request to start a split opens
        // two even parts, the second without a project.
        if (initial.Stretches is { Length: > 1 } separate) stretches = [.. separate];
        else if (shares is { Length: > 1 }) ShowSplit(shares);
        else if (initial.StartSplit && !locked)
            ShowSplit([new SplitPart(projectId, taskId, billable.IsChecked ?? false, 50), new SplitPart(null, null, false, 50)]);

        Content = Layout();
        RenderFields();
        RenderSuggestion();
        ShowDuration();
        // Focus is posted rather than set directly so it lands after the control is in the visual
        // tree; the timer runs only while attached.
        AttachedToVisualTree += (_, _) =>
        {
            ticking.Start();
            Dispatcher.UIThread.Post(() => description.Focus());
        };
        DetachedFromVisualTree += (_, _) => ticking.Stop();
    }

    // The nearest ten minutes at or before the moment — 9:03 and 9:09 both read
    // 9:00.
    private static DateTimeOffset Floor(DateTimeOffset value) => new(value.Ticks - value.Ticks % (TimeSpan.TicksPerMinute * 10), value.Offset);

    /// <summary>
    /// The first matching case names the dialog, proposals ahead of locked and running states.
    /// </summary>
    private string Title => proposed is not null && entry is not null ? "Proposed change"
        : proposed is not null ? "Proposed entry"
        : entry is null ? "New time entry"
        : locked ? "Time entry"
        : stopping ? "Stop timer" : EntryParts.IsRunning(entry) ? "Edit running entry" : "Edit time entry";

    // A required field is required whether or not its name says so — otherwise
    // people learn it from the restriction switching to Any instead of seeing
    // it coming.
    private string Label(string text, bool required) => !required || locked ? text : $"{text} (required)";

    private Control Layout()
    {
        var header = Ui.Stack(4,
            Ui.Named(Ui.Text(Title, "subtitle"), "EditorTitle"),
            stopping ? Ui.Wrapped("Add the details this workspace requires, then stop the timer.", "secondary") : null);
        // A locked entry shows the rules' lock message as an information banner above the disabled
        // fields.
        if (locked) banner.Content = Banner(owner.Rules.LockMessage(owner.Time), false);

        var times = Ui.Row(10,
            new FormField("Date", day),
            new FormField("Start", start),
            new FormField("End", end ?? new TextBox { Text = "Running", IsEnabled = false, Width = 84 }),
            new FormField("Duration", duration));
        var stack = Ui.Stack(16, banner, descriptionArea, suggestionSlot, splitSlot, pickers, billable, times, timeError);
        // Only the form is disabled; the header and button bar stay usable so a locked entry can
        // still be closed.
        stack.IsEnabled = !locked;
        var body = Ui.Stack(18, header, stack);
        body.Margin = new Thickness(24, 24, 24, 20);
        var scroll = new ScrollViewer { Content = body, MaxHeight = 640 };
        var actions = new Border { Child = Buttons(), Padding = new Thickness(24, 16) };
        var bar = Ui.Res<Border>(actions, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
        var dock = new DockPanel();
        dock.Children.Add(Ui.Dock(bar, Dock.Bottom));
        dock.Children.Add(scroll);
        return dock;
    }

    private Control Buttons()
    {
        if (locked)
        {
            var done = Ui.Button("Done", Close, "primary");
            done.HorizontalAlignment = HorizontalAlignment.Right;
            return done;
        }
        var buttons = Ui.Row(8);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        // Saves with stopping as the stop flag, so the stopping editor's save also stops the
        // timer; failures go to the banner through Fail.
        var save = Ui.Named(Ui.Button((entry is null ? "Add entry" : stopping ? "Save and stop" : "Save") , () => SaveAsync(stopping), Fail, "primary"), "EditorSave");
        save.MinWidth = 100;
        // A running entry opened for ordinary editing also gets a button that saves and stops in
        // one step.
        if (entry is not null && EntryParts.IsRunning(entry) && !stopping)
            buttons.Children.Add(Ui.Named(Ui.Button("Stop timer", () => SaveAsync(true), Fail), "EditorStop"));
        buttons.Children.Add(Ui.Named(Ui.Button(stopping ? "Keep running" : "Cancel", Close), "EditorCancel"));
        buttons.Children.Add(save);
        // Delete exists only for an existing entry; for a new one the left column is empty.
        Control left = entry is null ? null! : Ui.Named(Ui.Button(Ui.Labeled("IconDelete", "Delete"), DeleteAsync, owner.Notify, "danger"), "EditorDelete");
        return Ui.Columns("Auto,*", 8, left, buttons);
    }

    private void Close() => owner.Dialogs.Close(Saved);

    // A runtime failure states itself here instead of escaping the dispatcher
    // as an unhandled exception that leaves the editor apparently working.
    private void Fail(string message) => banner.Content = Banner(message, true);

    private static Control Banner(string text, bool error)
    {
        var icon = error ? Ui.Icon("IconWarningFilled", "critical") : Ui.Icon("IconInfoFilled", "secondary");
        var body = new Border { Child = Ui.Columns("Auto,*", 10, Ui.Centered(icon), Ui.Wrapped(text)) };
        return Ui.Named(Ui.Classed(body, "infobar", error ? "critical" : ""), "EditorBanner");
    }

    private void RenderFields()
    {
        var catalog = owner.Catalog;
        // Billable is chosen per part in a split and per project in separate entries, so the
        // shared switch is hidden for both.
        billable.IsVisible = split is null && stretches is null;
        // Once each project of a split has its own description, the shared one
        // is not shown.
        var describesEach = split?.DescribesEach ?? false;
        descriptionArea.IsVisible = !describesEach;
        RenderReach();
        if (split is not null && splitField is not null)
            splitField.Children.OfType<TextBlock>().First(t => t.Name == "Label").Text = describesEach
                ? Label("Split and described per project", owner.Rules.Settings.RequireProject || owner.Rules.Settings.RequireDescription)
                : Label("Split between projects", owner.Rules.Settings.RequireProject);
        // The split slot shows the stretch list when separate entries are chosen, the split editor
        // when split, and nothing otherwise.
        splitSlot.Content = stretches is not null ? new FormField("Separate entries", StretchList())
            : split is not null ? splitField : null;
        if (split is null && stretches is null)
        {
            // Whether a task is required depends on the chosen project, so the label changes with
            // each pick.
            var needsTask = owner.Rules.RequiresTask(catalog.Project(projectId));
            var button = Ui.Named(PickerButton(SplitViews.ProjectOrNone(catalog, projectId, taskId, false)), "EditorProject");
            button.Click += (_, _) => PickerList.Show(button, ProjectPicker.Create(owner, projectId, taskId,
                (project, task) =>
                {
                    projectId = project;
                    taskId = task;
                    // Picking a project adopts its billable setting; an unknown project keeps what
                    // the switch shows.
                    billable.IsChecked = catalog.Project(project)?.IsBillable ?? billable.IsChecked;
                    RenderFields();
                    RenderSuggestion();
                    return Task.CompletedTask;
                }, null, false, "Search projects, tasks or clients", () =>
                {
                    BeginSplitPicker(button);
                    return Task.CompletedTask;
                }));

            var splitButton = Ui.Named(Ui.Tip(Ui.Button(
                Ui.Row(4, Ui.Centered(Ui.Icon("IconArrowSplit", "small")), Ui.Text("Split", "caption")), () => BeginSplitPicker(button), "link"),
                "Split this time between projects"), "EditorSplit");
            splitButton.IsVisible = !locked;
            var head = Ui.Columns("*,Auto", 8, Ui.Text(Label(needsTask ? "Project and task" : "Project", owner.Rules.Settings.RequireProject || needsTask), "medium"), splitButton);
            projectField = new FormField("", button);
            // Swaps the field's plain label for a row carrying both the label and the split
            // button.
            projectField.Children[0] = head;
            projectSlot.Content = projectField;
        }
        else { projectSlot.Content = null; projectField = null; }
        pickers.Children.Clear();
        // With the project picker hidden, tags take the only column; otherwise they sit in the
        // second of two.
        pickers.ColumnDefinitions = new ColumnDefinitions(projectSlot.Content is null ? "*" : "*,*");
        if (projectSlot.Content is not null) pickers.Children.Add(projectSlot);
        pickers.Children.Add(Ui.Column(tagSlot, projectSlot.Content is null ? 0 : 1));
        // Chips for chosen tags, with an ellipsis for an id the catalog does not know.
        Control tagPicker = tagIds.Length == 0
            ? Ui.Text("No tags", "secondary")
            : new WrapPanel();
        if (tagPicker is WrapPanel strip) foreach (var id in tagIds)
            strip.Children.Add(Ui.Margin(Ui.Chip(catalog.Tag(id)?.Name ?? "…"), 0, 0, 4, 0));
        var tagButton = Ui.Spoken(Ui.Named(PickerButton(tagPicker), "EditorTags"), "Choose tags");
        tagButton.Click += (_, _) => PickerList.Show(tagButton, TagPicker.Create(owner, tagIds, chosen =>
        {
            tagIds = chosen;
            RenderFields();
            return Task.CompletedTask;
        }));
        tagField = new FormField(Label("Tags", owner.Rules.Settings.RequireTag), tagButton);
        tagSlot.Content = tagField;
    }

    private static Button PickerButton(Control content) => new()
    {
        Content = Ui.Columns("*,Auto", 6, content, Ui.Centered(Ui.Icon("IconChevronDown", "secondary", "small"))),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Padding = new Thickness(11, 5, 11, 6)
    };

    // From the project row's split button: the project already chosen becomes
    // the first of two even parts, the picked one the second.
    private void BeginSplitPicker(Control anchor) => PickerList.Show(anchor, ProjectPicker.Create(owner,
        null, null,
        (project, task) =>
        {
            // The second part's billable comes from its project; the first keeps the switch's
            // current value.
            var second = owner.Catalog.Project(project)?.IsBillable ?? false;
            ShowSplit([new SplitPart(projectId, taskId, billable.IsChecked ?? false, 50),
                       new SplitPart(project, task, second, 50)]);
            RenderFields();
            RenderSuggestion();
            return Task.CompletedTask;
        },
        // What this entry is already working on is no other project to split onto.
        (p, t) => p == projectId && t == taskId, true,
        "Split the time with which project?", null));

    private void ShowSplit(IReadOnlyList<SplitPart> parts)
    {
        // The split editor reads the duration through Seconds, so its shares track changes to
        // start and end, and it is told whether the entry is running.
        split = new SplitEditor(owner, parts, Seconds, endValue is null);
        splitField = new FormField("", split);
        // Raised when the split is reduced to a single part; that part becomes the entry's
        // project, task and billable.
        split.Ended += only =>
        {
            projectId = only.ProjectId;
            taskId = only.TaskId;
            billable.IsChecked = only.IsBillable;
            split = null;
            // The remaining part's own description becomes the entry's.
            if (only.Description is { } written) description.Text = written;
            RenderFields();
            RenderSuggestion();
            // Focus moves to the shared description only when it was just replaced by the part's
            // own text.
            if (only.Description is not null) Dispatcher.UIThread.Post(() => description.Focus());
        };
        split.DescribedAsOne += DescribeAllAsOne;
        split.Rendered += RenderReach;
    }

    private void RenderReach()
    {
        // The note about where a shared description appears only applies to an editable split that
        // still shares one description.
        if (split is null || split.DescribesEach || locked)
        {
            reachSlot.Content = null;
            reachSlot.IsVisible = false;
            return;
        }
        var perProject = Ui.Tip(Ui.Named(Ui.Button("Describe per project", DescribePerPart, "link"), "EditorDescribePerProject"),
            "Give each project its own description; its reports and timesheet links show only that");
        reachSlot.Content = Ui.Named(Ui.Row(6, Ui.Centered(Ui.Icon("IconEye", "secondary", "small")), Ui.Centered(Ui.Text(
            $"Shown on all {split.Parts.Count} projects, timesheet links included", "caption", "secondary")), Ui.Centered(Ui.Text("·", "caption", "tertiary")), Ui.Centered(perProject)), "EditorDescriptionReach");
        reachSlot.IsVisible = true;
    }

    // A person typing for every project has nothing wrong with what they've
    // written, but the words must move with them: each field is offered
    // exactly the text that was here the moment they asked.
    private void DescribePerPart()
    {
        if (split is null) return;
        // Each part is seeded from the shared text as it stands now, so switching loses nothing
        // already typed.
        var each = SplitShares.DescribingEach(split.Parts, description.Text ?? "");
        split.Parts.Clear();
        split.Parts.AddRange(each);
        // The shared field is about to be hidden, so its error would point at nothing.
        descriptionField.Error = null;
        split.Render();
        RenderFields();
        split.FocusDescription(FirstToDescribe(each));
    }

    // Gone back to saying it once: the parts' descriptions are joined into the
    // one shared description.
    private void DescribeAllAsOne()
    {
        if (split is null) return;
        var (parts, joined) = SplitShares.SharingOneDescription(split.Parts);
        split.Parts.Clear();
        split.Parts.AddRange(parts);
        // Per-part errors concern the per-part descriptions just merged away.
        split.PartErrors.Clear();
        description.Text = joined;
        split.Render();
        RenderFields();
        // Posted so focus and the caret at the end of the joined text apply after the rebuild.
        Dispatcher.UIThread.Post(() =>
        {
            description.Focus();
            description.CaretIndex = joined.Length;
        });
    }

    // Where switching to per-project describing lands the focus: the first
    // part without a description yet.
    private static int FirstToDescribe(IReadOnlyList<SplitPart> parts) =>
        Enumerable.Range(0, parts.Count).FirstOrDefault(i => parts[i].Description is not { Length: > 0 });

    /// <summary>
    /// A running entry measures up to now; an end before the start reads as zero rather than
    /// negative.
    /// </summary>
    private double Seconds() => Math.Max(0, ((endValue ?? DateTimeOffset.UtcNow) - startValue).TotalSeconds);

    // Offers the split the activity suggests, unless it was dismissed for this
    // entry or what is shown already matches it.
    private void RenderSuggestion()
    {
        suggestionSlot.Content = null;
        // No suggestion for locked or separate-entry states, or for an entry whose suggestion was
        // dismissed.
        if (locked || stretches is not null || entry is not null && owner.Splits.IsDismissed(entry.Id)) return;
        // A split is judged by its largest share's project; otherwise by the single chosen
        // project.
        var project = split?.Parts.MaxBy(p => p.Percent)?.ProjectId ?? projectId;
        var suggestion = owner.Splits.Suggestion(startValue, endValue ?? DateTimeOffset.UtcNow, project);
        if (suggestion is null) return;
        // Nothing to offer when every suggested project is already shown with
        // its share, within five percent.
        var parts = split?.Parts.ToArray()
            ?? [new SplitPart(projectId, taskId, billable.IsChecked ?? false, 100)];
        // Percentages are summed per project, with no project collected under an empty Guid, so
        // two parts on one project count together.
        var shown = parts.GroupBy(p => p.ProjectId).ToDictionary(g => g.Key ?? Guid.Empty, g => g.Sum(p => p.Percent));
        // A suggestion of A 57% and B 43% against a shown A 60% and B 40% matches within five
        // points and is not offered again; any suggested part without a project always keeps the
        // banner.
        if (shown.Count == suggestion.Parts.Count && suggestion.Parts.All(p => p.Target.ProjectId is { } id
            && shown.TryGetValue(id, out var percent) && Math.Abs(percent - p.Percent) <= 5)) return;
        suggestionSlot.Content = new SuggestionBanner(owner, suggestion, take =>
        {
            // Separate entries are taken only when the entry is not running; otherwise the
            // suggestion's percentage parts become a split.
            if (take.Stretches is { Length: > 1 } separate && (entry is null || !EntryParts.IsRunning(entry)))
            {
                stretches = separate;
                split = null;
            }
            else if (take.Parts is { } taken) ShowSplit(taken);
            RenderFields();
            RenderSuggestion();
        }, entry is null ? null : async () => { await owner.Splits.DismissAsync(entry); RenderSuggestion(); },
            entry is null || !EntryParts.IsRunning(entry), taskId, billable.IsChecked ?? false, projectId, RenderSuggestion);
    }

    private Control StretchList()
    {
        var stack = Ui.Stack(6);
        var catalog = owner.Catalog;
        // Each stretch runs from its own moment, except the first, which runs from the entry's
        // start, until the next stretch's moment or, for the last, the entry's end.
        for (var index = 0; index < stretches!.Length; index++)
        {
            var from = index == 0 ? startValue : stretches[index].At;
            var until = index == stretches.Length - 1 ? endValue : stretches[index + 1].At;
            var project = catalog.Project(stretches[index].ProjectId);
            stack.Children.Add(Ui.Columns("Auto,*,Auto,Auto", 8,
                Ui.Dot(project?.Color),
                Ui.Text(project?.Name ?? "Project", "medium"),
                Ui.Text(owner.Time.Span(from, until), "secondary", "mono"),
                Ui.Margin(Ui.Text(Durations.Clock(((until ?? DateTimeOffset.UtcNow) - from).TotalSeconds), "secondary", "mono"), 8, 0, 0, 0)));
        }
        var back = Ui.Button("Back to one entry", () =>
        {
            stretches = null;
            RenderFields();
            RenderSuggestion();
        }, "link");
        stack.Children.Add(Ui.Columns("*,Auto", 8, Ui.Centered(Ui.Text("Each entry keeps the description and tags.", "caption", "secondary")), back));
        return Ui.Card(stack);
    }

    private void ShowDuration()
    {
        // Left alone while focused so the ticking timer does not overwrite what is being typed.
        if (!duration.IsFocused) duration.Text = Durations.Clock(Seconds());
    }

    // Reads the field as a time on the given day. An unchanged field keeps the
    // original instant, so its seconds are not lost; a time the clocks skip or
    // repeat is reported instead of guessed.
    private DateTimeOffset? Read(ClockField field, DateOnly on, DateTimeOffset original, out string? problem)
    {
        problem = null;
        // Not just when the clock reads the same: on a day with a gap it can
        // read the same for a different day.
        if (field.Text == owner.Time.ClockField(original) && owner.Time.Day(original) == on) return original;
        if (field.Clock is not { } clock)
        {
            problem = UnreadableTime;
            return null;
        }
        // The clock reading as a local wall time, checked against the zone's daylight-saving
        // transitions before converting.
        var local = on.ToDateTime(new TimeOnly(clock.Hours, clock.Minutes));
        if (owner.Zone.IsInvalidTime(local))
        {
            problem = "This time does not exist because the clocks move forward. Choose another time.";
            return null;
        }
        if (owner.Zone.IsAmbiguousTime(local))
        {
            problem = "This time occurs twice because the clocks move back. Choose an unambiguous time.";
            return null;
        }
        // Only a readable, unique local time reaches the conversion.
        return owner.Time.At(on, clock);
    }

    private bool CommitStart()
    {
        var moment = Read(start, day.Day, startValue, out var problem);
        timeError.Text = problem;
        timeError.IsVisible = problem is not null;
        // A bad start keeps the previous startValue and leaves the error showing.
        if (moment is null) return false;
        startValue = moment.Value;
        ShowDuration();
        RenderSuggestion();
        return true;
    }

    private bool CommitEnd()
    {
        // A running entry has no end to commit and always passes.
        if (end is null || endValue is not { } current) return true;
        var moment = Read(end, owner.Time.Day(startValue), current, out var problem);
        // An end arriving "before" the start is more often naming tomorrow than
        // naming an impossible time. Read it that way, and only keep the error
        // when neither day makes sense of it.
        if (moment is { } inTheMorning && inTheMorning < startValue && inTheMorning != current)
            moment = Read(end, owner.Time.Day(startValue).AddDays(1), current, out problem);
        if (problem is not null)
        {
            timeError.Text = problem;
            timeError.IsVisible = true;
            return false;
        }
        timeError.IsVisible = false;
        // The error is cleared only once a time has been read; the duration and suggestion then
        // follow the new end.
        endValue = moment;
        ShowDuration();
        RenderSuggestion();
        return true;
    }

    private void CommitDuration()
    {
        // Only a finished entry's duration can be typed, and a change under one second is ignored
        // so rounding in the shown text does not move the end.
        if (endValue is not null && Durations.Parse(duration.Text ?? "") is { } seconds && Math.Abs(seconds - Seconds()) >= 1)
        {
            // The end is moved, not the start: 1:30 typed after a 9:00 start gives an end of
            // 10:30, written back into the end field.
            endValue = startValue.AddSeconds(seconds);
            end!.Text = owner.Time.ClockField(endValue.Value);
        }
        ShowDuration();
    }

    // Date, start and end belong together: changing the day carries both clock
    // times with it instead of leaving them pointed at the day before.
    private void ChangeDay(DateOnly newDay)
    {
        var time = owner.Time;
        // The end moves by the same number of days as the start: Monday 22:00 to Tuesday 01:00
        // moved to Wednesday becomes Wednesday 22:00 to Thursday 01:00.
        var days = newDay.DayNumber - time.Day(startValue).DayNumber;
        startValue = time.At(newDay, time.ClockOf(startValue));
        if (endValue is { } until) endValue = time.At(time.Day(until).AddDays(days), time.ClockOf(until));
        start.Text = time.ClockField(startValue);
        if (end is not null && endValue is { } moved) end.Text = time.ClockField(moved);
        ShowDuration();
    }

    private void ShowMissing()
    {
        var parts = split?.Parts.ToArray() ?? [];
        // Runs the same rule check as HasMissing, then places each message on the field it
        // concerns.
        var missing = owner.Rules.Missing(description.Text ?? "", projectId, taskId, tagIds, parts.Length > 1, owner.Catalog.Project(projectId), SplitShares.DescribesEach(parts));
        descriptionField.Error = missing.FirstOrDefault(m => m.What == "description").Message;
        if (projectField is not null)
            projectField.Error = missing.FirstOrDefault(m => m.What is "projectId" or "taskId").Message;
        if (tagField is not null)
            tagField.Error = missing.FirstOrDefault(m => m.What == "tagIds").Message;
        if (split is not null)
        {
            split.PartErrors.Clear();
            // Per-part problems are keyed by part index and shown by the split editor on its next
            // render.
            foreach (var (index, message) in owner.Rules.MissingInParts(parts, owner.Catalog))
                split.PartErrors[index] = message;
            split.Render();
        }
    }

    private bool HasMissing()
    {
        var parts = split?.Parts.ToArray() ?? [];
        // Must agree with ShowMissing so a blocked save always shows why; per-part checks apply
        // only to a real split.
        return owner.Rules.Missing(description.Text ?? "", projectId, taskId, tagIds, parts.Length > 1, owner.Catalog.Project(projectId), SplitShares.DescribesEach(parts)).Count > 0
            || parts.Length > 1 && owner.Rules.MissingInParts(parts, owner.Catalog).Count > 0;
    }

    public async Task SaveAsync(bool stopNow)
    {
        // Start and end are committed before anything else so typed but uncommitted times are what
        // gets validated and saved.
        if (saving) return;
        if (!CommitStart() || !CommitEnd()) return;
        CommitDuration();
        // Stopping takes the current moment as the end; otherwise the committed end, which is null
        // for a running entry left running.
        var stop = stopNow ? DateTimeOffset.UtcNow : endValue;
        if (stop is { } ended && ended < startValue)
        {
            timeError.Text = "The end must not be before the start.";
            timeError.IsVisible = true;
            return;
        }
        // A start more than a minute ahead is a mistyped time, unless the entry
        // already had it.
        if (startValue > DateTimeOffset.UtcNow.AddMinutes(1) && entry?.Start != startValue)
        {
            timeError.Text = "The start must not be in the future.";
            timeError.IsVisible = true;
            return;
        }
        // Required details are enforced only when the entry ends with this save; a running entry
        // may still lack them.
        if (stop is not null && HasMissing()) { ShowMissing(); return; }
        descriptionField.Error = null;
        var parts = split?.Parts.ToArray() ?? [];
        // A split must total exactly 100 with no part below the minimum; an error here leaves
        // everything unsaved.
        if (parts.Length > 1 && (parts.Sum(p => p.Percent) != 100 || parts.Any(p => p.Percent < SplitShares.MinPercent)))
        {
            split!.Error = "Use 2–6 parts totaling 100%.";
            return;
        }
        saving = true;
        try
        {
            // Two or more stretches write separate entries; anything else writes one entry, split
            // or not.
            if (stretches is { Length: > 1 } separate) await SaveSeparatelyAsync(separate, stop);
            else await SaveOneAsync(parts, stop);
            if (stopNow) owner.Notify("Timer stopped", NoticeKind.Success);
            Saved = true;
            // Closing happens only after a successful write; an API, invalid-operation or HTTP
            // failure shows in the banner and keeps the editor open, and the flag is always reset.
            Close();
        }
        catch (ApiException ex) { Fail(ex.Message); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException) { Fail(ex.Message); }
        finally { saving = false; }
    }

    private async Task SaveOneAsync(SplitPart[] parts, DateTimeOffset? stop)
    {
        var describesEach = SplitShares.DescribesEach(parts);
        // The first part with the largest share becomes the entry's own project: parts of 60 and
        // 40 give the 60 part's project, task and billable.
        var primary = parts.Length > 1 ? parts.First(p => p.Percent == parts.Max(q => q.Percent)) : null;
        var request = new TimeEntryRequest
        {
            Description = describesEach ? SplitShares.JoinedDescriptions(parts) : (description.Text ?? "").Trim(),
            ProjectId = primary?.ProjectId ?? projectId,
            TaskId = primary is null ? taskId : primary.TaskId,
            TagIds = tagIds,
            IsBillable = primary?.IsBillable ?? billable.IsChecked ?? false,
            Start = startValue,
            Stop = stop,
            // Written this way a single-project entry is indistinguishable
            // from never splitting it, so it never splits at all.
            Shares = parts.Length > 1 ? parts.Select(p => p.Request()).ToArray() : [],
            // Only where a split says what each of it concerns — absent, the
            // server says nothing about any of them.
            DescribeParts = parts.Length > 1 ? describesEach : null
        };
        if (entry is null)
        {
            // A stable id, so a save that fails after the server has already
            // stored the entry retries the same one instead of adding a second.
            var id = Guid.NewGuid();
            // A new entry omits shares entirely when not split, whereas an update sends an empty
            // list.
            await owner.MutateAsync(() => owner.CreateEntryAsync(new CreateTimeEntryRequest
            {
                Id = id,
                Description = request.Description,
                ProjectId = request.ProjectId,
                TaskId = request.TaskId,
                TagIds = request.TagIds,
                IsBillable = request.IsBillable,
                Start = request.Start,
                Stop = request.Stop,
                Shares = parts.Length > 1 ? request.Shares : null,
                DescribeParts = request.DescribeParts
            }));
            SavedEntryId = id;
        }
        else
        {
            await owner.MutateAsync(() => owner.UpdateEntryAsync(entry, request));
            // Later saves from this editor can continue working on the entry through this id.
            SavedEntryId = entry.Id;
        }
    }

    // Two or more entries from one editor. Each interval keeps the description
    // and tags written once; a finished entry can end its last interval.
    private async Task SaveSeparatelyAsync((Guid ProjectId, DateTimeOffset At)[] separate, DateTimeOffset? stop)
    {
        // The moments where one entry hands over to the next; the first stretch's own moment is
        // ignored because it starts at the entry's start.
        var points = separate.Skip(1).Select(s => s.At).ToArray();
        // Each meeting point must lie after the start, before any end and in strictly rising
        // order, which times edited since the split was made can break.
        if (points.Any(c => c <= startValue || stop is not null && c >= stop) || points.Zip(points.Skip(1)).Any(p => p.First >= p.Second))
            throw new InvalidOperationException("The start or end moved past where the entries meet. Go back to one entry and split it again.");
        var text = (description.Text ?? "").Trim();
        // With a start at 9:00, stretches A at 9:00, B at 10:30 and C at 11:15, and an end at
        // 12:00, this writes A 9:00–10:30 and B 10:30–11:15 as new entries, then C 11:15–12:00.
        await owner.MutateAsync(async () =>
        {
            for (var index = 0; index < separate.Length - 1; index++)
            {
                var stretch = separate[index];
                await owner.CreateEntryAsync(new CreateTimeEntryRequest
                {
                    Id = Guid.NewGuid(),
                    Description = text,
                    ProjectId = stretch.ProjectId,
                    TaskId = SplitTask(stretch.ProjectId),
                    TagIds = tagIds,
                    IsBillable = SplitBillable(stretch.ProjectId),
                    Start = index == 0 ? startValue : stretch.At,
                    Stop = separate[index + 1].At
                });
            }
            // The last stretch becomes the existing entry when there is one, so its id is kept and
            // it alone can stay running.
            var last = separate[^1];
            var request = new TimeEntryRequest
            {
                Description = text, ProjectId = last.ProjectId, TaskId = SplitTask(last.ProjectId),
                TagIds = tagIds, IsBillable = SplitBillable(last.ProjectId), Start = last.At, Stop = stop, Shares = []
            };
            if (entry is null)
                await owner.CreateEntryAsync(new CreateTimeEntryRequest
                {
                    Id = Guid.NewGuid(),
                    Description = text,
                    ProjectId = request.ProjectId, TaskId = request.TaskId, TagIds = tagIds,
                    IsBillable = request.IsBillable, Start = request.Start, Stop = request.Stop
                });
            else await owner.UpdateEntryAsync(entry, request);
        });
        owner.Notify($"Split into {separate.Length} entries", NoticeKind.Success);
    }

    /// <summary>
    /// Billable for a stretch follows its project, unknown projects counting as not billable.
    /// </summary>
    private bool SplitBillable(Guid id) => owner.Catalog.Project(id)?.IsBillable ?? false;
    /// <summary>
    /// Only the stretch on the entry's own project keeps the chosen task; other projects get none.
    /// </summary>
    private Guid? SplitTask(Guid id) => id == projectId ? taskId : null;

    private async Task DeleteAsync()
    {
        if (entry is null) return;
        var what = entry.Description.Length == 0 ? "The entry" : "“" + entry.Description + "”";
        // The editor closes before confirming, so its dialog does not sit under the confirmation;
        // cancelling leaves the entry without reopening the editor.
        owner.Dialogs.Close(false);
        // Yields so the close runs before the confirmation opens.
        await Task.Yield();
        // The length quoted is the editor's current duration, which for a running entry counts up
        // to now.
        if (!await owner.ConfirmAsync("Delete this time entry?", what + " and its " + Durations.Clock(Seconds()) + " will be removed.", "Delete", true))
            return;
        await owner.MutateAsync(() => owner.DeleteEntryAsync(entry));
        owner.Notify("Time entry deleted", NoticeKind.Success);
    }

}
