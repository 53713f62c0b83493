/*
 * Builds a settings page as one tabbed view: a segmented bar chooses among General, Pomodoro,
 * Agents and Account, and Render swaps the scrolling page's content for a freshly built control
 * tree of the chosen tab. Every control reads its current value from the owner window's
 * preferences and writes back through Save, which persists the changed copy and re-renders, so no
 * control ever needs updating in place. Small static builders (Card, Section, Footer, Switch,
 * Choice) give the cards their shared layout and are internal, so other settings views can build
 * the same way. While attached, the view re-renders the General tab when update or activity-sync
 * state changes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Platform;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;
using System.Linq;

namespace Spindle.Windows.Views;

public sealed class SettingsView : UserControl, ILivePage
{
    /// <summary>
    /// The window that owns preferences, services and notifications; every tab and card reads state
    /// from it.
    /// </summary>
    readonly MainWindow owner;
    /// <summary>
    /// Holds the current tab's content; Render replaces it wholesale.
    /// </summary>
    readonly ContentControl page = new();
    /// <summary>
    /// Tab bar whose index (0 General, 1 Pomodoro, 2 Agents, 3 Account) drives Render.
    /// </summary>
    readonly Segmented tabs;

    public SettingsView(MainWindow owner)
    {
        this.owner = owner;
        // Starts on General (index 0); any later selection re-renders the page.
        tabs = new Segmented([("General", "General"), ("Pomodoro", "Pomodoro"), ("Agents", "Agents"), ("Account", "Account")],
            0,
            _ => Render());

        var title = Ui.Stack(14,
            Ui.Text("Settings", "title"),
            tabs);
        title.Margin = new(32, 20, 32, 12);
        page.Margin = new(32, 4, 32, 32);
        // Caps line length on wide windows and keeps the cards left-aligned instead of centred.
        page.MaxWidth = 880;
        page.HorizontalAlignment = HorizontalAlignment.Left;

        var column = new DockPanel();
        // The title and tabs stay docked at the top while only the page below scrolls.
        column.Children.Add(Ui.Dock(title, Dock.Top));
        column.Children.Add(new ScrollViewer { Content = page });
        Content = column;
        // Builds the first page now, so the view has content before it is attached.
        Render();

        // Subscriptions live only while the view is in the visual tree; the handler below removes
        // them, so a detached view is not re-rendered by services that outlive it.
        AttachedToVisualTree += async (_, _) =>
        {
            owner.Updates.Changed += Refresh;
            owner.ActivitySync.Changed += Refresh;
            // Only when agent logs are read and a workspace exists are splits loaded, so the
            // linked repositories list has data; Refresh then redraws it, since the page was first
            // built before the load finished.
            if (Preferences.AgentLogsEnabled && owner.Workspace != null)
            {
                await owner.Splits.LoadAsync([]);
                Refresh();
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            owner.Updates.Changed -= Refresh;
            owner.ActivitySync.Changed -= Refresh;
        };
    }

    /// <summary>Switches tab and shows it.</summary>
    internal void Show(int tab)
    {
        // Selects the tab and then renders it, so the requested page shows right away.
        tabs.Select(tab);
        Render();
    }

    /// <summary>
    /// Only the General tab shows update and sync state, so other tabs are left alone when those
    /// services change.
    /// </summary>
    public void Refresh()
    {
        if (tabs.Selected == 0) Render();
    }

    /// <summary>
    /// Nothing on this page changes with time, so the periodic tick does no work.
    /// </summary>
    public void Tick() { }

    DesktopPreferences Preferences => owner.Preferences;

    /// <summary>
    /// Applies a change to the current preferences, saves the resulting copy through the owner and
    /// rebuilds the page, so every control reflects the saved values.
    /// </summary>
    void Save(Func<DesktopPreferences, DesktopPreferences> change)
    {
        owner.SavePreferences(change(Preferences));
        Render();
    }

    /// <summary>
    /// Each render builds new controls; tabs 1 to 3 get their own views and any other index,
    /// including 0, gets General.
    /// </summary>
    void Render()
        => page.Content = tabs.Selected switch
        {
            1 => new PomodoroSettings(owner),
            2 => new AgentSettings(owner),
            3 => new AccountSettings(owner),
            _ => General(),
        };

    // CARDS ──────────────────────────────────────────────────────────────────────────────────────

    /// <summary>A card of settings: an optional icon, a title and description, and the control.</summary>
    internal static Border Card(string? icon, string title, string? description, Control? control,
        Control? below = null)
    {
        // The description line is left out when there is none; Stack is passed null in that case.
        var text = Ui.Stack(2, Ui.Text(title), description != null ? Ui.Wrapped(description, "caption", "secondary") : null);
        text.VerticalAlignment = VerticalAlignment.Center;
        // Three columns: icon, text that takes the remaining width, and the control; without an
        // icon a zero-width border keeps the column layout the same.
        var row = Ui.Columns("Auto,*,Auto", 16,
            icon != null ? Ui.Centered(Ui.Icon(icon, "large")) : new Border { Width = 0 },
            text,
            control != null ? Ui.Centered(control) : null);

        var card = new Border
        {
            Padding = new(16, 12),
            MinHeight = 64,
            Child = below != null
                ? Ui.Stack(12, row, Ui.Margin(below, icon != null ? 36 : 0, 0, 0, 0))
                : row,
        };
        var classed = Ui.Classed(card, "card");
        classed.Margin = new(0, 0, 0, 4);
        return classed;
    }

    /// <summary>A heading over a run of cards.</summary>
    internal static Control Section(string title, params Control?[] cards)
    {
        var panel = Ui.Stack(0, Ui.Margin(Ui.Text(title, "strong"), 2, 20, 0, 8));
        // Null cards are skipped, so callers can pass conditional cards inline without filtering
        // them first.
        foreach (var card in cards) if (card != null) panel.Children.Add(card);
        return panel;
    }

    /// <summary>Explanatory text under the cards of a section.</summary>
    internal static Control Footer(string text)
        => Ui.Margin(Ui.Wrapped(text, "caption", "secondary"), 2, 4, 0, 0);

    /// <summary>An on/off pill toggle.</summary>
    internal static ToggleSwitch Switch(bool value, Action<bool> changed, string name)
    {
        // IsChecked is set before the handler is attached, so building the switch never calls
        // changed with the starting value.
        var toggle = new ToggleSwitch
        {
            IsChecked = value,
            OnContent = "On",
            OffContent = "Off",
            Name = name,
        };
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>A drop-down of the given values, shown by their text.</summary>
    internal static ComboBox Choice<T>(IReadOnlyList<(T Value, string Label)> choices, T selected,
        Action<T> changed, double width = 160)
    {
        // The combo shows labels only; the index of the selected label maps back to the matching
        // value in choices.
        var box = new ComboBox { ItemsSource = choices.Select(c => c.Label).ToArray(), Width = width };
        // A value not in the list gives index -1, which is clamped to show the first choice; e.g.
        // an idle time of 7 shows "3 minutes".
        box.SelectedIndex = Math.Max(0, choices.ToList().FindIndex(c => Equals(c.Value, selected)));
        // The index is set before subscribing, so the initial selection doesn't report a change.
        box.SelectionChanged += (_, _) =>
        {
            // Compares against the value the box was built with, not the last pick; a cleared
            // selection (-1) is ignored. Since Save rebuilds the page, each box only ever sees its
            // first change.
            if (box.SelectedIndex >= 0 && !Equals(choices[box.SelectedIndex].Value, selected))
                changed(choices[box.SelectedIndex].Value);
        };
        return box;
    }

    // GENERAL ────────────────────────────────────────────────────────────────────────────────────

    Control General()
    {
        // Starting at sign-in is only offered on Windows; elsewhere the switch is disabled and the
        // card says why.
        var windows = OperatingSystem.IsWindows();

        var panel = Ui.Stack(0);

        var launchAtLogin = Switch(Preferences.LaunchAtLogin,
            v => Save(p => p with { LaunchAtLogin = v }), "LaunchAtLogin");
        launchAtLogin.IsEnabled = windows;
        panel.Children.Add(Section("Start",
            Card("IconPower", "Open Spindle when you sign in to Windows",
                windows ? null : "Available on Windows.",
                launchAtLogin),
            Card("IconPin", "Keep Spindle in the notification area",
                "Closing the window keeps the timer, reminders and shortcuts running.",
                Switch(Preferences.MinimizeToTray, v => Save(p => p with { MinimizeToTray = v }),
                    "MinimizeToTray"))
        ));

        panel.Children.Add(Section("Keyboard shortcuts",
            Card("IconKeyboard", "Quick entry",
                "Opens a panel over any app: type what you work on, e.g. “Review PR @Acme since 9:40”.",
                Shortcut(Preferences.QuickEntryShortcut, v => Save(p => p with { QuickEntryShortcut = v }))),
            Card("IconPlayCircle", "Start or stop the timer",
                "Starts a timer without a description, or stops the running one.",
                Shortcut(Preferences.ToggleTimerShortcut, v => Save(p => p with { ToggleTimerShortcut = v }))),
            Card("IconAdd", "New entry",
                "Brings Spindle to the front, ready to type what you're working on.",
                Shortcut(Preferences.NewEntryShortcut, v => Save(p => p with { NewEntryShortcut = v }))),
            owner.ShortcutProblem is { } problem
                ? Ui.Margin(Ui.Wrapped(problem, "caption", "critical"), 2, 4, 0, 0)
                : null
        ));

        var idleMinutes = Choice([(3, "3 minutes"), (5, "5 minutes"), (10, "10 minutes"), (15, "15 minutes"),
                (30, "30 minutes")],
            Preferences.IdleMinutes, v => Save(p => p with { IdleMinutes = v }));
        // The away duration is only editable while idle detection is on; its value is kept while
        // off.
        idleMinutes.IsEnabled = Preferences.DetectIdle;
        panel.Children.Add(Section("Time away",
            Card("IconClock", "Ask about time away from a running timer", null,
                Switch(Preferences.DetectIdle, v => Save(p => p with { DetectIdle = v }), "DetectIdle")),
            Card(null, "When away for", null, idleMinutes),
            Footer("When you come back, keep the time, drop it, or drop it and go on with the same entry.")
        ));

        panel.Children.Add(Section("Reminders",
            Card("IconAlert", "Remind me to track my time",
                "A notification when nothing is running during your working hours and you're at the PC.",
                Switch(Preferences.RemindToTrack, v => Save(p => p with { RemindToTrack = v }), "RemindToTrack"),
                Preferences.RemindToTrack ? ReminderSchedule() : null)
        ));

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        panel.Children.Add(Section("Parallel work",
            Card("IconSparkle", "Suggest splits from agent activity",
                "When you worked on more than one project during an entry, offer to split its time.",
                Switch(Preferences.AgentLogsEnabled, v => Save(p => p with { AgentLogsEnabled = v, AgentLogsDecided = true }),
                    "AgentLogs"),
                // Which of the tools' logs to read.
                Ui.Stack(2, AgentLogFormat.All.Select<AgentLogFormat, Control>(format =>
                {
                    // LogsPath is checked for existence first; when the folder is missing, "Not
                    // found" is shown instead of the path.
                    var path = Directory.Exists(format.LogsPath(home)) ? format.LogsPath(home) : "Not found";
                    var box = new CheckBox
                    {
                        IsChecked = AgentSources.Reads(Preferences, format.Source),
                        IsEnabled = Preferences.AgentLogsEnabled,
                        Content = Ui.Stack(0, Ui.Text(format.Label), Ui.Text(path, "caption", "secondary")),
                        [AutomationProperties.NameProperty] = format.Label,
                    };
                    // Toggling a source saves preferences with that source read or not, via
                    // AgentSources, and rebuilds the page.
                    box.IsCheckedChanged += (_, _) => Save(p => AgentSources.Reading(p, format.Source,
                        box.IsChecked == true));
                    return box;
                }).ToArray())),
            Card("IconArrowSplit", "Notify me when the work moves to another project",
                "While the timer runs on one project and your agents have been busy in another for a while.",
                Switch(Preferences.NotifySwitches, v => Save(p => p with { NotifySwitches = v }),
                    "NotifySwitches")),
            Card("IconAlert", "Remind me to review the day",
                "Once, after your working hours, when the day has splits or untracked agent time waiting.",
                DayReviewSwitch()),
            Card("IconCalendarLtr", "Last week in the logs",
                "What the last 7 days of logs found in your tracked time, and the repositories to link to projects.",
                LogsFound()),
            LinkedRepositories(),
            Card("IconCalendarLtr", "Agent activity in the calendar",
                "Your focus and agent runs from " + AgentLogFormat.Names + ", beside your entries.",
                Switch(Preferences.ShowAgentActivity,
                    v => Save(p => p with { ShowAgentActivity = v }), "ShowAgentActivity")),
            owner.Me != null ? ActivitySyncCards() : null,
            Footer("Reads " + AgentLogFormat.Names + " logs on this PC. Only times, folders, branches and session titles are kept, never prompts or answers. The logs stay on this PC unless you sync them; the projects you choose for repositories are kept with your account. Nothing is split until you say so.")
        ));

        panel.Children.Add(Section("Changes waiting to sync", PendingChanges()));
        panel.Children.Add(Section("About", About()));
        return panel;
    }

    ToggleSwitch DayReviewSwitch()
    {
        // Notifying about the day's review depends on both reading logs and switch notifications,
        // so the toggle is disabled unless both are on.
        var toggle = Switch(Preferences.NotifyDayReview, v => Save(p => p with { NotifyDayReview = v }),
            "NotifyDayReview");
        toggle.IsEnabled = Preferences.AgentLogsEnabled && Preferences.NotifySwitches;
        return toggle;
    }

    Button LogsFound()
    {
        var button = Ui.Named(Ui.Button("Show what the logs found…", owner.ShowLogsFoundAsync, owner.Notify),
            "ShowLogsFound");
        // The logs-found view needs logs turned on and a workspace; otherwise the button stays
        // visible but disabled.
        button.IsEnabled = Preferences.AgentLogsEnabled && owner.Workspace != null;
        return button;
    }

    /// <summary>The repositories agent logs name, each with where its work goes.</summary>
    Control? LinkedRepositories()
    {
        // With logs off or no workspace, the card is omitted altogether; Section skips the null.
        if (!Preferences.AgentLogsEnabled || owner.Workspace == null) return null;
        var repositories = owner.Splits.Linked();
        var stack = Ui.Stack(0);
        foreach (var link in repositories)
        {
            // A divider goes between rows only, never before the first.
            if (stack.Children.Count > 0) stack.Children.Add(Ui.Divider());
            var name = Ui.Text(link.Repository.Name, "medium");
            name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

            var arrow = Ui.Text("→", "tertiary");

            // Choosing a project from the picker re-renders, so the branch rules button and unlink
            // menu follow the new link.
            var picker = RepositoryLinkButton.Create(owner, link.Repository, link.ProjectId, Render);
            picker.HorizontalAlignment = HorizontalAlignment.Left;

            // Count 0 shows nothing; 1 uses the singular; e.g. 3 rules show "3 branch rules".
            var rules = link.Rules.Count switch
            {
                0 => null,
                1 => Ui.Text("1 branch rule", "caption", "secondary"),
                var count => Ui.Text($"{count} branch rules", "caption", "secondary"),
            };

            var row = Ui.Columns("2*,Auto,3*,Auto,Auto", 10,
                Ui.Centered(name), Ui.Centered(arrow), Ui.Centered(picker), rules != null ? Ui.Centered(rules) : null,
                link.ProjectId is { } linked ? Ui.Centered(BranchRulesButton.Create(
                    owner, link.Repository, @short: true, Render)) : null);
            row.Margin = new(0, 6);
            // A transparent background makes the whole row hit-testable, so the context menu also
            // opens over the gaps between columns.
            row.Background = Brushes.Transparent;
            // Only linked repositories get an Unlink menu; after unlinking, the page is rebuilt.
            if (link.ProjectId is { } linkedTo)
            {
                var unlink = Ui.Named(new MenuItem
                {
                    Header = "Unlink",
                    Icon = Ui.Icon("IconDismiss"),
                }, "UnlinkRepository");
                unlink.Click += async (_, _) =>
                {
                    await RepositoryLinkButton.UnlinkAsync(owner, link.Repository);
                    Render();
                };
                row.ContextFlyout = new MenuFlyout { Items = { unlink } };
            }
            stack.Children.Add(Ui.Named(row, "LinkedRepository"));
        }

        if (repositories.Count == 0)
            stack.Children.Add(Ui.Wrapped("None yet. Choose a project for a repository in a suggestion, or in “Show what the logs found…”.",
                "caption", "secondary"));
        return Card("IconLink", "Linked repositories",
            "Where each repository's agent work goes; No project unlinks it. Branch rules send some branches to another project, e.g. a client's.",
            null, stack);
    }

    Control ActivitySyncCards()
    {
        var sync = owner.ActivitySync;
        var readsLogs = Preferences.AgentLogsEnabled;
        // The returned task is discarded because Flip handles its own failures and re-renders.
        var syncing = Switch(sync.IsSyncing, on => _ = Flip(on), "AgentActivitySync");
        // Syncing can be turned on only while logs are read, but stays switchable when already on
        // so it can be turned off; both switches are locked while a change is in progress.
        syncing.IsEnabled = (readsLogs || sync.IsSyncing) && !sync.IsChanging;
        // Changing titles keeps sync on and only changes whether session titles are included.
        var titles = Switch(sync.IncludesTitles, on => _ = Flip(true, on), "AgentActivityTitles");
        titles.IsEnabled = sync.IsSyncing && (readsLogs || sync.IncludesTitles) && !sync.IsChanging;
        // Syncing with logs off sends nothing new; this footer explains that and how to delete
        // what was sent.
        var footer = !readsLogs && sync.IsSyncing
            ? Ui.Margin(Ui.Wrapped("Reading agent logs is off on this device, so it sends nothing new. Turn sync off to delete what was sent.",
                "caption", "secondary"), 2, 4, 0, 0)
            : null;
        return Ui.Stack(0,
            Card("IconArrowSync", "Sync agent activity to your account",
                "So the web and your AI assistants (through MCP) see it too. Sends when you sent prompts, when agents were busy, and each repository's name, git origin and branches; never folder paths, prompts or answers. On all your devices. Turning it off deletes what was sent.",
                syncing),
            Card(null, "Include session titles", "A session's title can be the first line of a prompt. Splits work without them.",
                titles),
            footer,
            sync.IsSyncing && sync.Problem is { } problem
                ? Ui.Margin(Ui.Wrapped(problem, "caption", "critical"), 2, 4, 0, 0) : null);

        // Applies the sync change; on failure the message goes to the owner's notification, and in
        // both cases the page is rebuilt so the switches show the service's actual state.
        async Task Flip(bool on, bool includeTitles = false)
        {
            try
            {
                await sync.ChangeAsync(on, includeTitles);
            }
            catch (Exception exception)
            {
                owner.Notify(exception.Message);
            }

            Render();
        }
    }

    Control About()
    {
        var updates = owner.Updates;
        var version = $"Version {AppUpdates.Version}.";
        // A build that isn't installed gets only its version and no update controls.
        if (!updates.IsInstalled)
            return Card("IconInfoFilled", "Spindle for Windows", version + " This build doesn't update itself.", null);
        // A downloaded update takes precedence over the check status: the button arranges a
        // restart and then quits.
        if (updates.Ready is { } ready)
        {
            var restart = Ui.Button("Restart to update", () =>
            {
                updates.RestartAfterQuit();
                owner.Quit();
            }, "primary");
            return Card("IconArrowSync", "Spindle for Windows", version + " Spindle " + ready + " is ready and installs when Spindle restarts or quits.", restart);
        }

        // Status picks the first that holds: a check is running, the last check failed, a check
        // has finished, or none has run yet.
        var status = updates.IsChecking ? "Checking for updates…"
            : updates.LastError is { } problem ? "Couldn't check for updates: " + problem
            : updates.LastChecked != null ? "Spindle is up to date."
            : "New versions are installed automatically.";
        var check = Ui.Button("Check for updates", updates.CheckAsync, owner.Notify);
        // Disabled while a check runs, so checks don't overlap.
        check.IsEnabled = !updates.IsChecking;

        return Card("IconInfoFilled", "Spindle for Windows", version + " " + status, check);
    }


    // REMINDER SCHEDULE ──────────────────────────────────────────────────────────────────────────

    Control ReminderSchedule()
    {
        var days = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Buttons run Monday to Sunday, but each carries the day's number with Sunday as 0, which
        // is the bit in ReminderDayMask and the index into DayNames.
        foreach (var (day, letter) in new[] { (1, "M"), (2, "T"), (3, "W"), (4, "T"), (5, "F"), (6, "S"), (0, "S") })
        {
            var on = Preferences.RemindsOn(day);
            // A round 32×32 button per day; the primary class marks the days reminders are on.
            var button = new Button { Width = 32, Height = 32, Padding = new(0), CornerRadius = new(16) };
            button.Content = letter;
            var toggle = Ui.Spoken(Ui.Classed(button, on ? "primary" : ""),
                BritishEnglish.Culture.DateTimeFormat.DayNames[day]);
            // XOR flips just that day's bit; e.g. Wednesday (3) toggles 1 << 3 = 8 and leaves the
            // other days as they are.
            toggle.Click += (_, _) => Save(p => p with { ReminderDayMask = p.ReminderDayMask ^ (1 << day) });
            days.Children.Add(toggle);
        }

        // 49 half-hour steps measured in minutes from midnight, 0 to 1440; e.g. i = 19 gives 570
        // minutes shown as 9:30 in the user's clock format, and i = 48 is labelled as midnight at
        // the end of the day.
        var times = Enumerable.Range(0, 49).Select(i => (i * 30,
            i == 48 ? "24:00 (midnight)" : new ClockTime(i / 2, i % 2 * 30).Field(owner.Time.Hour12))).ToArray();
        var from = Choice(times, Preferences.ReminderFrom,
            v => Save(p => p with { ReminderFrom = v }), 130);
        var to = Choice(times, Preferences.ReminderTo,
            v => Save(p => p with { ReminderTo = v }), 150);
        var every = Choice([(15, "15 minutes"), (30, "30 minutes"), (60, "hour"), (120, "2 hours")],
            Preferences.ReminderEveryMinutes, v => Save(p => p with { ReminderEveryMinutes = v }), 130);

        // Two columns of labels and controls over three rows: days, the time range, and how often.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 8,
        };
        grid.Children.Add(Ui.Centered(Ui.Text("On", "secondary")));
        grid.Children.Add(Ui.Column(days, 1));
        grid.Children.Add(Ui.Row(Ui.Centered(Ui.Text("From", "secondary")), 1));
        grid.Children.Add(Ui.Row(Ui.Column(Ui.Row(8, from, Ui.Centered(Ui.Text("to")), to), 1), 1));
        grid.Children.Add(Ui.Row(Ui.Centered(Ui.Text("Every", "secondary")), 2));
        grid.Children.Add(Ui.Row(Ui.Column(every, 1), 2));
        return grid;
    }

    // SHORTCUTS ──────────────────────────────────────────────────────────────────────────────────

    /// <summary>Click, then press the keys; Escape cancels; the X clears the shortcut.</summary>
    Control Shortcut(string? value, Action<string?> changed)
    {
        // An empty string counts as no shortcut, so the clear button is hidden and the recorder
        // prompts to record.
        if (string.IsNullOrEmpty(value)) value = null;
        var recorder = Ui.Classed(new Button { Content = value ?? "Record shortcut", MinWidth = 150 }, "mono");
        // Clicking enters recording mode, which is marked only by the button's prompt text, and
        // focuses the button so it receives the keys.
        recorder.Click += (_, _) => { recorder.Content = "Press the keys…"; recorder.Focus(); };
        recorder.KeyDown += (_, e) =>
        {
            // Keys only count while one of the two prompts is shown; otherwise the button behaves
            // normally.
            if (!Equals(recorder.Content, "Press the keys…") && !Equals(recorder.Content, "Add Ctrl, Alt or Win")) return;
            e.Handled = true;
            // Escape leaves recording and puts back the saved shortcut or the record prompt,
            // saving nothing.
            if (e.Key == Key.Escape) { recorder.Content = value ?? "Record shortcut"; return; }
            // A modifier pressed alone leaves recording on, waiting for the key that completes the
            // combination.
            if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
                or Key.RightShift or Key.LWin or Key.RWin) return;
            // Shift alone isn't enough; without Ctrl, Alt or Win the prompt asks for one and
            // recording continues.
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) == 0)
            {
                recorder.Content = "Add Ctrl, Alt or Win";
                return;
            }

            // The formatted combination is reported, and saving it rebuilds the page, which ends
            // recording.
            changed(HotKeyText.Format(e.KeyModifiers, e.Key));
        };
        // Clearing reports null, which removes the shortcut.
        var clear = Ui.IconButton("IconDismiss16", "Remove the shortcut", () => changed(null), "small");
        clear.IsVisible = value != null;
        return Ui.Row(4, recorder, clear);
    }

    // CHANGES ────────────────────────────────────────────────────────────────────────────────────

    /// <summary>Failed offline writes, with retry and discard.</summary>
    Control PendingChanges()
    {
        // Without a tracker, nothing counts as pending.
        var pending = owner.Tracker?.PendingChanges ?? [];
        if (pending.Count == 0)
            return Card("IconCheckmarkCircleFilled", "Everything is synced",
                owner.IsOffline ? "Spindle can't reach the server right now." : "Changes you make reach the server at once.",
                null);

        var panel = Ui.Stack(4);
        foreach (var change in pending)
        {
            // The description comes from the desired state, else the baseline; with neither, or
            // when empty, the card says "No description".
            var description = change.Desired?.Description ?? change.Baseline?.Description;
            var title = $"{change.Kind}: {(string.IsNullOrEmpty(description) ? "No description" : description)}";
            var retry = Ui.Button("Retry", async () =>
            {
                // After a retry, the window's data is refreshed and the page rebuilt, so the
                // change disappears once it succeeds.
                await owner.Tracker!.RetryPendingAsync(change.Id);
                await owner.RefreshSafelyAsync();
                Render();
            }, owner.Notify);
            var discard = Ui.Button("Discard…", async () =>
            {
                // Discarding needs confirmation first; cancelling leaves the change pending.
                if (!await owner.ConfirmAsync("Discard this change?",
                    "This restores the server's entry and removes dependent edits on this PC.", "Discard", true)) return;
                await owner.Tracker!.DiscardPendingAsync(change.Id);
                await owner.RefreshSafelyAsync();
                Render();
            }, owner.Notify, "danger");
            // Changes without an error are shown as waiting for the connection; those with one
            // show the error and a warning icon.
            panel.Children.Add(Card(change.Error == null ? "IconArrowSync" : "IconWarningFilled",
                title, change.Error ?? "Waiting for the connection.", Ui.Row(8, retry, discard)));
        }

        return panel;
    }
}
