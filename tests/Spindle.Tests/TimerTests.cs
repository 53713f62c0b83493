/*
 * Drives the timer page through its real Avalonia controls in a headless window. Helpers wait for
 * named controls or picker buttons to be laid out, create projects and entries through the client,
 * and read entries back from the server. Each test clicks, types or presses keys as a user would,
 * then waits with Desk.Until for the window to catch up. It then asserts both what the window
 * shows and what the server stored. Controls appear asynchronously, so lookups go through Get or
 * Choice instead of searching the tree once.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views;

namespace Spindle.Tests;

/// <summary>The timer page, the entry editor and manual time, driven through the program's own views.</summary>
public sealed class TimerTests
{
    /// <summary>
    /// Raises the Click routed event directly, so the button's handler runs without any pointer
    /// input. A null control fails here with a null reference.
    /// </summary>
    private static void Click(Control? button) => button!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Signed in on the timer page, with nothing over it.</summary>
    private static async Task<Desk> OpenAsync()
    {
        var desk = await Desk.SignedInAsync();
        // Waiting for the description box ensures the timer page has loaded before the test acts.
        await Get<TextBox>(desk, "TimerDescription");
        return desk;
    }

    /// <summary>A named control, once the window has laid it out.</summary>
    private static async Task<T> Get<T>(Desk desk, string name) where T : Control
    {
        // Polls until the control exists, then looks it up again to return it.
        await Desk.Until(() => desk.Find<T>(name) is not null);
        return desk.Find<T>(name)!;
    }

    /// <summary>A picker row, a split part or any other button found by its tag or spoken name.</summary>
    private static async Task<Button> Choice(Desk desk, string id)
    {
        // Runs the queued UI jobs first, so a popup that a click just opened has been built before
        // the search.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Returns the first button whose Tag equals the id or whose automation name matches it.
        // Tests pass Guid strings, the words create and none, and split-part names such as Part 2:
        // No project.
        Button? Found() => desk.Window.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => Equals(b.Tag, id) || Avalonia.Automation.AutomationProperties.GetName(b) == id);
        await Desk.Until(() => Found() is not null);
        return Found()!;
    }

    /// <summary>
    /// Single throws if the page has no TimerBar or more than one.
    /// </summary>
    private static TimerBar Bar(Desk desk) => desk.Window.GetVisualDescendants().OfType<TimerBar>().Single();

    private static async Task<ProjectResponse> ProjectAsync(Desk desk, string name, bool billable)
    {
        // Creates the project through the API, then reloads the window's catalog so the pickers
        // list the new project.
        var project = await desk.Window.Api!.CreateProjectAsync(desk.Window.WorkspaceId, new ProjectRequest { Name = name, Color = "#497CC4", IsBillable = billable });
        await desk.Window.ReloadCatalogAsync();
        return project;
    }

    /// <summary>
    /// Stop is the start plus the given hours, so 0.5 makes a finished 30-minute entry.
    /// </summary>
    private static Task<TimeEntryResponse> EntryAsync(Desk desk, string description, DateTimeOffset start, double hours, Guid? project = null) =>
        desk.Window.CreateEntryAsync(new CreateTimeEntryRequest { Description = description, ProjectId = project, Start = start, Stop = start.AddHours(hours) });

    /// <summary>
    /// Reads the entry back from the server, giving null once it has been deleted.
    /// </summary>
    private static Task<TimeEntryResponse?> OnServerAsync(Desk desk, Guid id) => desk.Window.Api!.GetTimeEntryAsync(desk.Window.WorkspaceId, id);

    /// <summary>
    /// Adds hours to the start of today by the window's own clock, so Today(desk, 9).AddDays(-1) is
    /// 9:00 yesterday.
    /// </summary>
    private static DateTimeOffset Today(Desk desk, int hour) => desk.Window.Time.StartOf(desk.Window.Time.Today()).AddHours(hour);

    [AvaloniaFact]
    public async Task TheDraftPicksProjectAndTagsThenStartsBillableOnTheServer()
    {
        await using var desk = await OpenAsync();
        var project = await ProjectAsync(desk, "Apollo", billable: true);
        var meeting = await desk.Window.CreateTagAsync("meeting");

        Click(await Get<Button>(desk, "TimerProject"));
        Click(await Choice(desk, project.Id.ToString()));
        await Desk.Until(() => Bar(desk).Draft.ProjectId == project.Id);
        Click(await Get<Button>(desk, "TimerTags"));
        Click(await Choice(desk, meeting.Id.ToString()));
        // Reopens the tag picker to type a tag that does not exist yet. Choosing create adds it
        // and selects it, which makes two tags.
        Click(await Get<Button>(desk, "TimerTags"));
        (await Get<TextBox>(desk, "PickerSearch")).Text = "urgent";
        Click(await Choice(desk, "create"));
        await Desk.Until(() => Bar(desk).Draft.TagIds.Length == 2);

        (await Get<TextBox>(desk, "TimerDescription")).Text = "Plan the launch";
        await Bar(desk).StartAsync();

        var running = await desk.Window.Api!.GetCurrentTimeEntryAsync();
        // The project's billable flag carries over to the running entry on the server.
        Assert.Equal(("Plan the launch", project.Id, true), (running!.Description, running.ProjectId, running.IsBillable));
        Assert.Equal(2, running.TagIds.Length);
        // The tag made from the picker's search text is in the window's catalog as well as on the
        // entry.
        Assert.Contains(desk.Window.Catalog.Tags, t => t.Name == "urgent");
    }

    [AvaloniaFact]
    public async Task TheProjectPickerCreatesAProjectWhereItIsTyped()
    {
        await using var desk = await OpenAsync();

        Click(await Get<Button>(desk, "TimerProject"));
        (await Get<TextBox>(desk, "PickerSearch")).Text = "Delta";
        // create makes a project named after the search text and puts it on the draft.
        Click(await Choice(desk, "create"));

        await Desk.Until(() => Bar(desk).Draft.ProjectId is not null);
        var projects = await desk.Window.Api!.GetProjectsAsync(desk.Window.WorkspaceId);
        Assert.Equal(Bar(desk).Draft.ProjectId, Assert.Single(projects, p => p.Name == "Delta").Id);
    }

    [AvaloniaFact]
    public async Task TheRunningTimerTicksTakesAnEarlierStartStopsAndContinues()
    {
        await using var desk = await OpenAsync();
        (await Get<TextBox>(desk, "TimerDescription")).Text = "Deep work";
        await Bar(desk).StartAsync();

        // Opens the start editor for the running entry, anchored to the bar.
        RunningStart.Show(Bar(desk), desk.Window, desk.Window.Running!);
        var field = (await Get<ClockField>(desk, "RunningStartField"));
        // -30 moves the start thirty minutes back, and Enter in the focused field applies it.
        field.Text = "-30";
        field.Focus();
        desk.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // Waiting past 29 minutes allows for the time that passes after the edit. The server's
        // start must then lie between 29.9 and 30.5 minutes ago.
        await Desk.Until(() => DateTimeOffset.UtcNow - desk.Window.Running!.Start > TimeSpan.FromMinutes(29));
        var started = (await desk.Window.Api!.GetCurrentTimeEntryAsync())!.Start;
        Assert.InRange((DateTimeOffset.UtcNow - started).TotalMinutes, 29.9, 30.5);

        // Calls Tick by hand so the elapsed time redraws without waiting for a timer, showing 0:30
        // followed by the seconds.
        desk.Window.GetVisualDescendants().OfType<TimerView>().Single().Tick();
        Assert.Contains(desk.Window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("0:30:") == true);

        Click(await Get<Button>(desk, "StopTimer"));
        await Desk.Until(() => desk.Window.Running is null);
        Assert.Null(await desk.Window.Api.GetCurrentTimeEntryAsync());

        // Continue starts a new entry with the stopped entry's description, which leaves two Deep
        // work entries.
        Click(await Get<Button>(desk, "Continue"));
        await Desk.Until(() => desk.Window.Running is not null);
        Assert.Equal("Deep work", (await desk.Window.Api.GetCurrentTimeEntryAsync())!.Description);
        Assert.Equal(2, desk.Window.Entries.Count(e => e.Description == "Deep work"));
    }

    [AvaloniaFact]
    public async Task TypingOffersTheServersSuggestions()
    {
        await using var desk = await OpenAsync();
        // A finished entry from yesterday gives the server something to suggest.
        await EntryAsync(desk, "Write the quarterly plan", Today(desk, 9).AddDays(-1), 1);

        var box = (await Get<TextBox>(desk, "TimerDescription"));
        box.Focus();
        // A word from the middle of the description is enough for the server to suggest the whole
        // entry.
        box.Text = "quarter";
        await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Write the quarterly plan"));
    }

    [AvaloniaFact]
    public async Task TheWeekIsListedByDayWithDayAndWeekTotals()
    {
        await using var desk = await OpenAsync();
        // Entries at 1:00 for an hour and 3:00 for half an hour make 1:30:00 for today and again
        // for the week. The entry fourteen days back is outside the week and shows 2:00:00 under
        // its own day heading.
        await EntryAsync(desk, "Morning", Today(desk, 1), 1);
        await EntryAsync(desk, "Later", Today(desk, 3), 0.5);
        await EntryAsync(desk, "Last month", Today(desk, 9).AddDays(-14), 2);
        var page = desk.Window.GetVisualDescendants().OfType<TimerView>().Single();
        // Refresh makes the page rebuild its list to include the entries just created.
        page.Refresh();

        await Desk.Until(() => page.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Later"));
        var texts = page.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Equal(2, texts.Count(t => t == "1:30:00")); // today's total and the week's
        Assert.Contains("Today", texts);
        Assert.Contains(desk.Window.Time.DayHeading(desk.Window.Time.Today().AddDays(-14)), texts);
        Assert.Contains("2:00:00", texts);
    }

    [AvaloniaFact]
    public async Task TheEditorRefusesABadTimeThenSavesItsFieldsToTheServer()
    {
        await using var desk = await OpenAsync();
        var project = await ProjectAsync(desk, "Apollo", billable: false);
        var entry = await EntryAsync(desk, "Draft", Today(desk, 9).AddDays(-1), 1, project.Id);

        // Not awaited: the task finishes when the editor closes, and its result says whether the
        // editor saved.
        var saved = desk.Window.EditAsync(entry);
        (await Get<TextBox>(desk, "EditorDescription")).Text = "Draft, reviewed";
        (await Get<ClockField>(desk, "EditorStart")).Text = "25:99";
        Click(await Get<Button>(desk, "EditorSave"));
        Assert.Equal("Enter a time such as 930 or 9:30.", (await Get<TextBlock>(desk, "EditorTimeError")).Text);

        (await Get<ClockField>(desk, "EditorStart")).Text = "8:15";
        (await Get<ClockField>(desk, "EditorEnd")).Text = "1130";
        Click(await Get<Button>(desk, "EditorProject"));
        // none clears the project from the entry.
        Click(await Choice(desk, "none"));
        Click(await Get<Button>(desk, "EditorSave"));
        Assert.True(await saved);

        var stored = (await OnServerAsync(desk, entry.Id))!;
        // The entry began at 9:00, so 8:15 is 45 minutes earlier, and 11:30, typed as 1130, is 2.5
        // hours after the old start.
        Assert.Equal(("Draft, reviewed", (Guid?)null, entry.Start.AddMinutes(-45), (DateTimeOffset?)entry.Start.AddHours(2.5)),
            (stored.Description, stored.ProjectId, stored.Start, stored.Stop));
    }

    [AvaloniaFact]
    public async Task AProposedChangeOpensWithItsOwnProjectAndTask()
    {
        await using var desk = await OpenAsync();
        // Apollo gets a task so that the proposal has to clear both the project and the task.
        var apollo = await desk.Window.Api!.CreateProjectAsync(desk.Window.WorkspaceId, new ProjectRequest { Name = "Apollo" });
        var design = await desk.Window.Api.CreateTaskAsync(desk.Window.WorkspaceId, apollo.Id, new TaskRequest { Name = "Design" });
        var borealis = await ProjectAsync(desk, "Borealis", billable: false);
        var entry = await desk.Window.CreateEntryAsync(new CreateTimeEntryRequest
            { Description = "Draft", ProjectId = apollo.Id, TaskId = design.Id, Start = Today(desk, 9).AddDays(-1), Stop = Today(desk, 10).AddDays(-1) });

        // As the proposals' review opens it: the whole entry as the agent would have it.
        var proposed = entry.Request() with { ProjectId = borealis.Id, TaskId = null };
        // Shown through the dialog host, as a proposal review opens it. The returned task is
        // dropped, because the test watches the entries instead.
        _ = desk.Window.Dialogs.ShowAsync(new EntryEditor(desk.Window, entry, proposed.Start, proposed.Stop, false, new EditorStart(Proposed: proposed)), 600);
        // Saving without touching anything accepts the proposed project and the null task.
        Click(await Get<Button>(desk, "EditorSave"));

        await Desk.Until(() => desk.Window.Entries.Any(x => x.ProjectId == borealis.Id));
        var stored = (await OnServerAsync(desk, entry.Id))!;
        Assert.Equal((borealis.Id, (Guid?)null), (stored.ProjectId, stored.TaskId));
    }

    [AvaloniaFact]
    public async Task DeletingFromTheEditorAsksFirstAndARefusalIsToldInTheWindow()
    {
        await using var desk = await OpenAsync();
        var entry = await EntryAsync(desk, "Mistake", Today(desk, 9).AddDays(-1), 1);

        // Not awaited, because the editor stays open until the delete has been confirmed.
        _ = desk.Window.EditAsync(entry);
        Click(await Get<Button>(desk, "EditorDelete"));
        await Desk.Until(() => desk.Find<Button>("ConfirmButton") is not null);
        // The entry must still exist on the server while the confirmation is showing.
        Assert.NotNull(await OnServerAsync(desk, entry.Id));
        Click(await Get<Button>(desk, "ConfirmButton"));

        await Desk.Until(() => desk.Window.Entries.All(e => e.Id != entry.Id));
        Assert.Null(await OnServerAsync(desk, entry.Id));

        // Changed elsewhere since the editor opened it: the server keeps it, and the window says so once the editor is closed.
        var stale = await EntryAsync(desk, "Kept", Today(desk, 11).AddDays(-1), 1);
        // The API update gives the server a newer version than the copy the editor opens, so the
        // delete below is refused.
        await desk.Window.Api!.UpdateTimeEntryAsync(desk.Window.WorkspaceId, stale, stale.Request() with { Description = "Theirs" });
        _ = desk.Window.EditAsync(stale);
        Click(await Get<Button>(desk, "EditorDelete"));
        Click(await Get<Button>(desk, "ConfirmButton"));
        // The refusal appears as an error notice in the window, not in the editor.
        await Desk.Until(() => desk.Window.Notices.Current is not null && desk.Window.Notices.Kind == Spindle.Windows.Views.Shell.NoticeKind.Error);
        Assert.NotNull(await OnServerAsync(desk, stale.Id));
    }

    [AvaloniaFact]
    public async Task AnEntrySplitAcrossThreeProjectsIsSavedAndShown()
    {
        await using var desk = await OpenAsync();
        var apollo = await ProjectAsync(desk, "Apollo", billable: true);
        var borealis = await ProjectAsync(desk, "Borealis", billable: false);
        var cygnus = await ProjectAsync(desk, "Cygnus", billable: false);
        var entry = await EntryAsync(desk, "Shared work", Today(desk, 9).AddDays(-1), 2, apollo.Id);

        // As the row's "Split time…" opens it: the entry's project and an empty second part.
        var saved = desk.Window.EditAsync(entry, initial: new EditorStart(StartSplit: true));
        // Finds the second part by its automation name and sets it to Cygnus. AddSplitProject then
        // adds a third part for Borealis.
        Click(await Choice(desk, "Part 2: No project"));
        Click(await Choice(desk, cygnus.Id.ToString()));
        Click(await Get<Button>(desk, "AddSplitProject"));
        Click(await Choice(desk, borealis.Id.ToString()));
        Click(await Get<Button>(desk, "EditorSave"));
        Assert.True(await saved);

        var stored = (await OnServerAsync(desk, entry.Id))!;
        // Three parts whose percents sum to 100.
        Assert.Equal(3, stored.Shares.Length);
        Assert.Equal(100, stored.Shares.Sum(s => s.Percent));
        // Only the Apollo part is billable, and the parts keep the order in which they were added.
        Assert.Equal([true, false, false], stored.Shares.Select(s => s.IsBillable));
        desk.Window.GetVisualDescendants().OfType<TimerView>().Single().Refresh();
        // A split entry's row carries a tooltip that begins with Split: .
        Assert.Contains(desk.Window.GetVisualDescendants().OfType<Control>(), c => ToolTip.GetTip(c) is string tip && tip.StartsWith("Split: "));
    }

    [AvaloniaFact]
    public async Task AStaleSaveShowsTheConflictAndReloads()
    {
        await using var desk = await OpenAsync();
        var entry = await EntryAsync(desk, "Mine", Today(desk, 9).AddDays(-1), 1);
        // The API update moves the server's version past that of the entry the editor is opened
        // with.
        await desk.Window.Api!.UpdateTimeEntryAsync(desk.Window.WorkspaceId, entry, entry.Request() with { Description = "Theirs" });

        _ = desk.Window.EditAsync(entry);
        (await Get<TextBox>(desk, "EditorDescription")).Text = "Mine, changed";
        Click(await Get<Button>(desk, "EditorSave"));

        // A conflict banner appears, and the window reloads the server's Theirs instead of saving
        // Mine, changed.
        await Desk.Until(() => desk.Find<Border>("EditorBanner") is not null);
        await Desk.Until(() => desk.Window.Entries.Any(e => e.Description == "Theirs"));
        Assert.Equal("Theirs", (await OnServerAsync(desk, entry.Id))!.Description);
    }

    [AvaloniaFact]
    public async Task ManualTimeAddsFinishedEntriesFromTwoTimesOrATypedDuration()
    {
        await using var desk = await OpenAsync();
        // Manual entry is on for a fresh sign-in, and the rest of this test depends on it.
        Assert.True(desk.Window.Preferences.ManualEntry);
        var day = desk.Window.Time.Today();
        // The manual times sit under the bar, leaving the description its room at the window's own size.
        Assert.True((await Get<TextBox>(desk, "TimerDescription")).Bounds.Width > 300);

        (await Get<TextBox>(desk, "TimerDescription")).Text = "Sprint planning";
        (await Get<ClockField>(desk, "ManualStart")).Text = "9:00";
        (await Get<ClockField>(desk, "ManualEnd")).Text = "10:30";
        Click(await Get<Button>(desk, "AddManual"));
        await Desk.Until(() => desk.Window.Entries.Any(e => e.Description == "Sprint planning"));

        (await Get<TextBox>(desk, "TimerDescription")).Text = "Notes";
        (await Get<ClockField>(desk, "ManualStart")).Text = "11:00";
        var duration = (await Get<TextBox>(desk, "ManualDuration"));
        duration.Focus();
        // The duration is typed, and focus then moves away so the end is worked out again: 11:00
        // plus 45m gives 11:45.
        duration.Text = "45m";
        (await Get<ClockField>(desk, "ManualStart")).Focus();
        Assert.Equal("11:45", (await Get<ClockField>(desk, "ManualEnd")).Text);
        Click(await Get<Button>(desk, "AddManual"));
        await Desk.Until(() => desk.Window.Entries.Any(e => e.Description == "Notes"));

        // Reads the whole of today from the server, from its start to the start of tomorrow.
        var stored = await desk.Window.Api!.GetTimeEntriesAsync(desk.Window.WorkspaceId, desk.Window.Time.StartOf(day), desk.Window.Time.StartOf(day.AddDays(1)));
        // Sorted by description, so Notes comes first. In minutes of the day, 11:00 is 660 and
        // 9:00 is 540, with lengths of 45 and 90 minutes.
        Assert.Equal([("Notes", 11 * 60.0, 45.0), ("Sprint planning", 9 * 60.0, 90.0)],
            stored.OrderBy(e => e.Description).Select(e => (e.Description, desk.Window.Time.MinuteOfDay(e.Start), (e.Stop!.Value - e.Start).TotalMinutes)));
    }

    [AvaloniaFact]
    public async Task CtrlShiftNOpensANewEntryFromTheBarWhileManualEntryIsOn()
    {
        await using var desk = await OpenAsync();
        (await Get<TextBox>(desk, "TimerDescription")).Text = "Call with the team";

        // Ctrl+Shift+N opens a new-entry editor filled with the bar's description.
        desk.Window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Desk.Until(() => desk.Find<TextBlock>("EditorTitle") is not null);
        Assert.Equal("New time entry", (await Get<TextBlock>(desk, "EditorTitle")).Text);
        Assert.Equal("Call with the team", (await Get<TextBox>(desk, "EditorDescription")).Text);
        Click(await Get<Button>(desk, "EditorSave"));
        await Desk.Until(() => desk.Window.Entries.Any(e => e.Description == "Call with the team"));

        // With manual entry off, the shortcut does nothing.
        desk.Window.SavePreferences(desk.Window.Preferences with { ManualEntry = false });
        desk.Window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.Control | RawInputModifiers.Shift);
        // RunJobs flushes the pending UI work, so an editor would already exist if the shortcut
        // had opened one.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Null(desk.Find<TextBlock>("EditorTitle"));
    }
}
