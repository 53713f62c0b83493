using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Platform;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;
using Spindle.Windows.Views;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows;

/// <summary>
/// The window and the state every view reads through it: the account, the workspace, its catalog and
/// entries, the desktop's preferences, and the parts that act on them. Signs in, keeps the session,
/// and writes entries through the <see cref="Tracker"/> so a change made offline waits and syncs.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly string dataDirectory;
    private readonly PreferencesStore store;
    private readonly ContentControl content = new();
    private readonly ContentControl offer = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Margin = new Thickness(20, 0, 20, 20) };
    private readonly DispatcherTimer ticking = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<TimeEntryResponse> entries = [];
    private (DateTimeOffset From, DateTimeOffset To)? loaded;
    private ShellView? shell;
    private LiveSync? live;
    private TrayIcon? trayIcon;
    private TrayFlyout? tray;
    private bool quitting;
    private int ticks;
    private string? shortcutProblem;

    public MainWindow(string? dataDirectory = null, string? home = null)
    {
        this.dataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spindle");
        store = new PreferencesStore(Path.Combine(this.dataDirectory, "preferences.json"));
        Preferences = store.Load();
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        Title = "Spindle";
        Width = 1180;
        Height = 780;
        MinWidth = 900;
        MinHeight = 600;
        // Later children draw on top: the offer over the page, dialogs over both, and notices over
        // everything.
        Content = new Panel { Children = { content, offer, Dialogs, Notices } };

        Splits = new SplitAdvisor(this);
        // What the logs say has moved on: the chips and counts are drawn again.
        Splits.Changed += () => Dispatcher.UIThread.Post(RefreshViews);
        Desktop = new DesktopService(this);
        // The split or drift offer after a stop stays in the window until it is acted on or withdrawn.
        Desktop.OfferChanged += () => offer.Content = Desktop.Offer is { } split ? new SplitOfferCard(this, split)
            : Desktop.DriftOffer is { } drift ? new DriftOfferCard(this, drift) : null;
        Proposals = new ProposalInbox(this);
        Proposals.Changed += RefreshViews;
        Activity = new AgentActivityService(home) { Sources = AgentSources };
        ActivitySync = new ActivitySync(this, this.dataDirectory, home);
        AgentConnector = new AgentConnector(() => Api?.ServerUri);
        Updates = new AppUpdates();
        Updates.Start();
        // The tray exists only under the classic desktop lifetime. OnClosing also checks trayIcon,
        // so without one, closing really closes.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime) ShowTray();

        ticking.Tick += async (_, _) => await TickAsync();
        KeyDown += async (_, e) =>
        {
            // Ctrl+Shift+N adds time by hand in the entry editor, from what the timer bar holds.
            if (e is not { Key: Key.N, KeyModifiers: KeyModifiers.Control | KeyModifiers.Shift } || !Preferences.ManualEntry || shell is null) return;
            // Marked handled before the editor opens, so the keys don't also reach the focused
            // control.
            e.Handled = true;
            var bar = shell.TimerView?.Bar;
            var (draft, text) = (bar?.Draft ?? new EntryDraft(), bar?.DraftDescription ?? "");
            // The timer bar is cleared only when the entry was saved, and only of the draft and
            // text it handed over.
            if (await EditAsync(null, initial: new EditorStart(Draft: draft, Description: text))) bar?.Clear(draft, text);
        };
        Opened += async (_, _) => await StartAsync();
        // Everything below is Windows-only.
        if (!OperatingSystem.IsWindows()) return;
        // Writes the Run entry at every start, so the registry follows the stored preference even
        // if it was changed outside the app.
        WindowsDesktop.SetLaunchAtLogin(Preferences.LaunchAtLogin);
        // A shortcut from any app arrives as WM_HOTKEY with the id it was registered under.
        Win32Properties.AddWndProcHookCallback(this, (IntPtr _, uint message, IntPtr id, IntPtr _, ref bool handled) =>
        {
            // Ids 1 to 3 are the ones RegisterShortcuts uses. Any other message leaves handled
            // unset, so Avalonia's own processing still runs.
            if (message != WindowsDesktop.HotKeyMessage || (int)id is < 1 or > 3) return IntPtr.Zero;
            handled = true;
            // The action is looked up at press time, so it always follows the current preferences.
            var run = Shortcuts[(int)id - 1].Run;
            // The action runs later on the UI thread instead of inside the window procedure. A
            // failure becomes a notice rather than an exception.
            Dispatcher.UIThread.Post(async () =>
            {
                try { await run(); }
                catch (Exception error) { Notify(error.Message); }
            });
            return IntPtr.Zero;
        });
    }

    // MARK: - State

    public SpindleApiClient? Api { get; private set; }
    public MeResponse? Me { get; private set; }
    public WorkspaceSummary? Workspace { get; private set; }
    /// <summary>
    /// Guid.Empty while no workspace is open.
    /// </summary>
    public Guid WorkspaceId => Workspace?.Id ?? Guid.Empty;
    public bool IsAdmin => Workspace?.Role == WorkspaceRole.Admin;

    /// <summary>The organization of the workspace shown, when its plan has ended and its time is read-only.</summary>
    public OrganizationSummary? ReadOnlyOrganization => Me?.Organizations.FirstOrDefault(o =>
        o.Id == Workspace?.OrganizationId && o.Access == OrganizationAccess.ReadOnly);

    public DesktopPreferences Preferences { get; private set; }

    public void SavePreferences(DesktopPreferences preferences)
    {
        var sources = AgentSources;
        // Read before Preferences is replaced: Shortcuts reads Preferences, so afterwards it would
        // give the new texts.
        var (launch, shortcuts) = (Preferences.LaunchAtLogin, Shortcuts.Select(s => s.Text).ToArray());
        Preferences = preferences;
        store.Save(preferences);
        if (OperatingSystem.IsWindows() && launch != preferences.LaunchAtLogin) WindowsDesktop.SetLaunchAtLogin(preferences.LaunchAtLogin);
        // Re-registered only while signed in and only when a shortcut text changed. Signing in
        // registers them anyway.
        if (Me is not null && !shortcuts.SequenceEqual(Shortcuts.Select(s => s.Text))) RegisterShortcuts(true);
        // AgentSources now reads the new preferences. Only a real change of sources makes the
        // split advisor forget what it read.
        if (AgentSources.SetEquals(sources)) return;
        Activity.Sources = AgentSources;
        Splits.ForgetActivity();
    }

    public void SaveSplitStatements(SplitStatements statements) => SavePreferences(Preferences with { SplitStatements = statements });

    public UserTime Time { get; private set; } = new(TimeZoneInfo.Local, new PreferencesResponse());
    public TimeZoneInfo Zone => Time.Zone;
    public int WeekStart => Time.WeekStart;

    public Catalog Catalog { get; private set; } = Catalog.Empty;
    public EntryRules Rules { get; private set; } = new(new WorkspaceSettingsResponse(), false);

    /// <summary>The workspace's entries loaded so far, newest first, with what waits on this PC laid over them.</summary>
    public IReadOnlyList<TimeEntryResponse> Entries => entries;
    public TimeEntryResponse? Running => entries.FirstOrDefault(e => e.Stop is null);

    public SplitAdvisor Splits { get; }
    public DesktopService Desktop { get; }
    public ProposalInbox Proposals { get; }
    public AgentActivityService Activity { get; }
    public ActivitySync ActivitySync { get; }
    public AgentConnector AgentConnector { get; }
    public AppUpdates Updates { get; }
    public DialogHost Dialogs { get; } = new();
    public NoticeHost Notices { get; } = new();
    public Tracker? Tracker { get; private set; }

    public bool AgentLogsEnabled => Preferences.AgentLogsEnabled;
    public HashSet<AgentSource> AgentSources => [.. Enum.GetValues<AgentSource>().Where(Preferences.Reads)];

    public int PendingCount => Tracker?.PendingChanges.Count ?? 0;
    public bool IsOffline => Tracker?.IsOffline ?? false;

    /// <summary>When the Pomodoro break ends, while one runs.</summary>
    public DateTimeOffset? BreakEnds { get; set; }

    /// <summary>Why the shortcuts that work from any app can't be set here, or null.</summary>
    public string? ShortcutProblem => OperatingSystem.IsWindows() ? shortcutProblem : "Shortcuts that work from any app need Windows.";

    /// <summary>A timer stopped, with the entry as it ended.</summary>
    public event Action<TimeEntryResponse>? Stopped;

    /// <summary>The running timer started, stopped or changed.</summary>
    public event Action? TimerChanged;

    /// <summary>The entries or the catalog were read again.</summary>
    public event Action? Refreshed;

    public void Notify(string message) => Notify(message, NoticeKind.Error);

    public void Notify(string message, NoticeKind kind) => Notices.Show(message, kind);

    public Task<bool> ConfirmAsync(string title, string message, string confirm = "Confirm", bool destructive = false)
        => Dialogs.ConfirmAsync(title, message, confirm, destructive);

    // MARK: - Signing in

    private async Task StartAsync()
    {
        // A missing or malformed stored address goes straight to sign-in.
        if (Uri.TryCreate(Preferences.ServerUrl, UriKind.Absolute, out var server))
        {
            Connect(server);
            try
            {
                if (await Api!.RestoreSessionAsync())
                {
                    await OpenAccountAsync();
                    return;
                }
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                // The session and the changes waiting on this PC are kept; the start is tried again until the server answers.
                var waiting = PendingCount > 0 ? $" Changes waiting to sync on this PC: {PendingCount}." : "";
                if (content.Content is not SignInView) ShowSignIn("Spindle can't reach " + server.Authority + ". Check the address, or try again." + waiting);
                // Tries again in 15 seconds, but only if the window is still up, nobody has signed
                // in, and sign-in is still showing. Any of those ends the retries.
                DispatcherTimer.RunOnce(() => { if (IsVisible && Me is null && content.Content is SignInView) _ = StartAsync(); }, TimeSpan.FromSeconds(15));
                return;
            }
            catch (ApiException error)
            {
                // The server answered, but with an error: what was loaded of the account is let go and the answer shown.
                await CloseAccountAsync(error.Message);
                return;
            }
        }
        ShowSignIn(null);
    }

    private void Connect(Uri server)
    {
        // The same server keeps its client, session and Tracker, and with them the changes waiting
        // to sync.
        if (Api?.ServerUri == server) return;
        // The old client is unhooked, so its session ending can't close the account opened on the
        // new one.
        if (Api is { } old) old.SessionChanged -= SessionChanged;
        Api = new SpindleApiClient(new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(20) },
            new SessionStore(Path.Combine(dataDirectory, "credentials.json")));
        Api.SessionChanged += SessionChanged;
        Tracker = new Tracker(Api, Path.Combine(dataDirectory, "pending-changes.json"));
        // A waiting change the Tracker gave up on is undone on screen: the entry goes back to its
        // baseline, or goes away if there was none.
        Tracker.Discarded += change =>
        {
            entries.RemoveAll(e => e.Id == change.EntryId);
            if (change.Baseline is { } entry) entries.Add(entry);
            SetEntries([.. entries]);
        };
    }

    /// <summary>A session the server no longer takes ends here too.</summary>
    private void SessionChanged(object? sender, EventArgs e)
    {
        // Only a signed-in account is closed. A session dropped while signing in is left to the
        // sign-in itself.
        if (sender is SpindleApiClient { IsAuthenticated: false } && Me is not null)
            Dispatcher.UIThread.Post(() => _ = CloseAccountAsync("Your session has ended. Sign in again."));
    }

    private void ShowSignIn(string? message)
    {
        shell = null;
        content.Content = new SignInView(this, Preferences.ServerUrl, message);
    }

    /// <summary>Signs in, or creates the account, on the server given; the address is kept for the next start.</summary>
    public async Task SignInAsync(string server, Func<SpindleApiClient, Task> signIn)
    {
        // Only an absolute http or https address is taken.
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("Enter the server's address, such as https://spindle.example.");
        Connect(uri);
        if (Preferences.ServerUrl != uri.AbsoluteUri.TrimEnd('/'))
            SavePreferences(Preferences with { ServerUrl = uri.AbsoluteUri.TrimEnd('/') });
        await signIn(Api!);
        await OpenAccountAsync();
    }

    public async Task SignOutAsync()
    {
        if (Api is { } api) await api.LogoutAsync();
        await CloseAccountAsync(null);
    }

    private async Task CloseAccountAsync(string? message)
    {
        RegisterShortcuts(false);
        ticking.Stop();
        Desktop.Stop();
        // Live is cleared before the await, so a second close running meanwhile won't dispose it
        // again.
        if (live is { } sync) { live = null; await sync.DisposeAsync(); }
        Me = null;
        Workspace = null;
        entries.Clear();
        loaded = null;
        Catalog = Catalog.Empty;
        Proposals.Clear();
        Splits.Clear();
        ActivitySync.Forget();
        TimerChanged?.Invoke();
        ShowSignIn(message);
    }

    /// <summary>Loads the account and its workspace, then shows the shell.</summary>
    private async Task OpenAccountAsync()
    {
        await ReloadAccountAsync();
        RegisterShortcuts(true);
        var me = Me!;
        // Prefers the last workspace used here, then the account's default, then the first one
        // listed.
        var workspace = me.Workspaces.FirstOrDefault(w => w.Id == Preferences.WorkspaceId)
            ?? me.Workspaces.FirstOrDefault(w => w.Id == me.DefaultWorkspaceId)
            ?? me.Workspaces.FirstOrDefault();
        if (workspace is null)
        {
            shell = null;
            content.Content = new NoWorkspaceView(() => OpenWeb("settings"), SignOutAsync);
            return;
        }
        // Any earlier live connection is disposed before a new one is hooked up, so its events
        // can't reach the new account.
        if (live is { } earlier) await earlier.DisposeAsync();
        live = new LiveSync(Api!);
        live.Changed += change => Dispatcher.UIThread.Post(() => _ = ChangedElsewhereAsync(change));
        live.Reconnected += () => Dispatcher.UIThread.Post(() => _ = RefreshSafelyAsync());
        await OpenWorkspaceAsync(workspace);
        ticking.Start();
        Desktop.Start();
        // The first time logs are found with consent given, what they hold is shown once.
        if (AgentLogsEnabled && !Preferences.AgentLogsDecided && Activity.HasLogs)
        {
            // Marked as decided before the dialog shows, so it appears only once however it is
            // closed.
            SavePreferences(Preferences with { AgentLogsDecided = true });
            _ = ShowLogsFoundAsync();
        }
    }

    private async Task OpenWorkspaceAsync(WorkspaceSummary workspace)
    {
        Workspace = workspace;
        if (Preferences.WorkspaceId != workspace.Id) SavePreferences(Preferences with { WorkspaceId = workspace.Id });
        // The rules and catalog load before the entries, because the views built next read all
        // three.
        Rules = new EntryRules(await Api!.GetWorkspaceSettingsAsync(workspace.Id), IsAdmin);
        await ReloadCatalogAsync();
        entries.Clear();
        loaded = null;
        var today = Time.Today();
        // Loads from three weeks before this week's start up to the end of today.
        await LoadEntriesAsync(Time.StartOf(Time.WeekStartDay(today).AddDays(-21)), Time.StartOf(today.AddDays(1)));
        // Live updates are optional. When they can't start, the window still works and reads again
        // on refresh.
        try { await (live!.IsConnected ? live.WatchAsync(workspace.Id) : live.StartAsync(workspace.Id)); }
        catch (Exception error) when (error is HttpRequestException or ApiException or InvalidOperationException) { }
        // Proposals load after the entries, so each one finds the entry it points at.
        await Proposals.LoadAsync();
        shell = new ShellView(this);
        content.Content = shell;
        await shell.NavigateAsync(Section.Timer);
    }

    public async Task SwitchWorkspaceAsync(WorkspaceSummary workspace)
    {
        if (workspace.Id == WorkspaceId) return;
        // Cleared first so nothing from the old workspace shows while the new one loads.
        Proposals.Clear();
        await OpenWorkspaceAsync(workspace);
        TimerChanged?.Invoke();
    }

    /// <summary>Reads the account again: its profile, preferences and workspaces.</summary>
    public async Task ReloadAccountAsync()
    {
        Me = await Api!.GetMeAsync();
        Time = new UserTime(ZoneOf(Me.TimeZone), Me.Preferences);
        // Keeps the shown workspace even if the fresh list no longer has it.
        if (Workspace is { } shown) Workspace = Me.Workspaces.FirstOrDefault(w => w.Id == shown.Id) ?? shown;
        shell?.Refresh();
    }

    private static TimeZoneInfo ZoneOf(string id)
    {
        // An unknown or malformed zone id falls back to this PC's zone.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { return TimeZoneInfo.Local; }
    }

    // MARK: - Reading

    public async Task ReloadCatalogAsync()
    {
        var api = Api!;
        // All three requests start before any is awaited, so they run together.
        var projects = api.GetProjectsAsync(WorkspaceId, includeArchived: true);
        var clients = api.GetClientsAsync(WorkspaceId, includeArchived: true);
        var tags = api.GetTagsAsync(WorkspaceId);
        Catalog = new Catalog(await projects, await clients, await tags);
        RefreshViews();
    }

    /// <summary>Reads the entries that start in a range, and the running one, widening what is loaded.</summary>
    public async Task LoadEntriesAsync(DateTimeOffset from, DateTimeOffset to)
    {
        var api = Api!;
        var read = await api.GetTimeEntriesAsync(WorkspaceId, from, to);
        var current = await api.GetCurrentTimeEntryAsync();
        // A successful read means the server is reachable again.
        if (Tracker is { } tracker) tracker.IsOffline = false;
        // Drops what the range now covers, the running entry, and any entry read again. That
        // includes one whose start moved out of the range, so nothing is listed twice.
        entries.RemoveAll(e => e.Start >= from && e.Start < to || e.Id == current?.Id || read.Any(r => r.Id == e.Id));
        entries.AddRange(read);
        // The running entry may belong to another workspace, and then it is left out.
        if (current is not null && current.WorkspaceId == WorkspaceId && read.All(r => r.Id != current.Id)) entries.Add(current);
        // The loaded span only grows: [10, 20) loaded and [5, 12) read gives [5, 20), which
        // RefreshSafelyAsync reads again as a whole.
        loaded = loaded is { } range ? (from < range.From ? from : range.From, to > range.To ? to : range.To) : (from, to);
        SetEntries(entries);
        RefreshViews();
    }

    /// <summary>Reads everything loaded again; says nothing when the server can't be reached.</summary>
    public async Task RefreshSafelyAsync()
    {
        if (Api is null || Workspace is null || loaded is not { } range) return;
        try
        {
            // Waiting changes go up first, so the reload shows them as the server has them.
            if (Tracker is { PendingChanges.Count: > 0 } tracker) await tracker.SyncAsync();
            await LoadEntriesAsync(range.From, range.To);
            await Proposals.RefreshAsync();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { RefreshViews(); }
        catch (ApiException error) { Notify(error.Message); }
    }

    /// <summary>Redraws the shell and tells the open views the data moved.</summary>
    public void RefreshViews()
    {
        shell?.Refresh();
        Refreshed?.Invoke();
    }

    /// <summary>Lays what waits on this PC over the entries, newest first.</summary>
    private void SetEntries(IEnumerable<TimeEntryResponse> list)
    {
        // The Tracker lays its waiting changes over the list. Without a Tracker the list is shown
        // as read.
        var shown = Tracker?.Apply(list, WorkspaceId) ?? [.. list];
        entries.Clear();
        entries.AddRange(shown.Where(e => e.WorkspaceId == WorkspaceId).OrderByDescending(e => e.Start));
    }

    /// <summary>Another client changed the workspace: the entry, the proposals or the catalog is read again.</summary>
    private async Task ChangedElsewhereAsync(SyncChange change)
    {
        if (change.WorkspaceId != WorkspaceId || Api is not { } api) return;
        try
        {
            // "proposal" reloads the inbox, "entry" reads one entry, and any other kind reloads
            // the catalog.
            if (change.Kind == "proposal") { await Proposals.LoadAsync(); return; }
            if (change.Kind != "entry") { await ReloadCatalogAsync(); return; }
            var running = Running?.Id;
            var entry = change.Id is { } id ? await api.GetTimeEntryAsync(WorkspaceId, id) : null;
            entries.RemoveAll(e => e.Id == change.Id);
            // No entry back means it is gone, so it stays removed.
            if (entry is not null) entries.Add(entry);
            SetEntries([.. entries]);
            RefreshViews();
            // Timer listeners hear only when the running entry itself changed.
            if (Running?.Id != running) TimerChanged?.Invoke();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or ApiException) { }
    }

    // MARK: - Writing

    /// <summary>
    /// Runs a change to the entries and redraws. A change refused as out of date reads the entries
    /// again, so the page shows the server's answer, and the refusal goes on to the caller.
    /// </summary>
    public async Task MutateAsync(Func<Task> change)
    {
        // The views redraw after every change, whether it worked or failed.
        try { await change(); }
        catch (ApiException error) when (error.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)
        {
            await RefreshSafelyAsync();
            // The reload happens first so the page shows the server's state, then the conflict
            // goes on to the caller.
            throw;
        }
        finally { RefreshViews(); }
    }

    private void Put(TimeEntryResponse entry)
    {
        // Replaces by id, and SetEntries sorts the list again.
        entries.RemoveAll(e => e.Id == entry.Id);
        entries.Add(entry);
        SetEntries([.. entries]);
    }

    public async Task<TimeEntryResponse> CreateEntryAsync(CreateTimeEntryRequest request)
    {
        ThrowIfReadOnly();
        var created = await Tracker!.CreateAsync(WorkspaceId, request);
        Put(created);
        return created;
    }

    public async Task<TimeEntryResponse> UpdateEntryAsync(TimeEntryResponse entry, TimeEntryRequest request)
    {
        ThrowIfReadOnly();
        var wasRunning = entry.Stop is null;
        var updated = await Tracker!.UpdateAsync(entry, request);
        Put(updated);
        // Stopped fires only when the update ended a running timer.
        if (wasRunning) OnTimerChanged(updated.Stop is not null ? updated : null);
        return updated;
    }

    public async Task DeleteEntryAsync(TimeEntryResponse entry)
    {
        ThrowIfReadOnly();
        await Tracker!.DeleteAsync(entry);
        entries.RemoveAll(e => e.Id == entry.Id);
        // Deleting the running entry changes the timer, but it does not count as a stop.
        if (entry.Stop is null) OnTimerChanged(null);
    }

    /// <summary>Starts a timer, stopping the running one where the new one starts.</summary>
    public async Task StartAsync(CreateTimeEntryRequest request)
    {
        var start = request.Start ?? DateTimeOffset.UtcNow;
        // The running timer stops where the new one starts, unless that would come before the
        // running one's own start, in which case it stops now. Started 9:00 with a new start at
        // 8:30, it stops now.
        if (Running is not null) await StopAsync(start > Running.Start ? start : DateTimeOffset.UtcNow);
        // A timer started here always runs, whatever Stop the request held.
        await MutateAsync(() => CreateEntryAsync(request with { Start = start, Stop = null }));
        OnTimerChanged(null);
    }

    public Task ContinueAsync(TimeEntryResponse entry) => StartAsync(entry.Continuing(DateTimeOffset.UtcNow));

    public async Task StopAsync(DateTimeOffset? at = null)
    {
        if (Running is not { } running) return;
        ThrowIfReadOnly();
        // Starts as the running entry and is replaced inside the lambda once the stop succeeds.
        TimeEntryResponse stopped = running;
        await MutateAsync(async () => Put(stopped = await Tracker!.StopAsync(running, at ?? DateTimeOffset.UtcNow)));
        OnTimerChanged(stopped);
    }

    /// <summary>Changes the running timer through a request built from it.</summary>
    public async Task UpdateRunningAsync(Func<TimeEntryRequest, TimeEntryRequest> change)
    {
        if (Running is not { } running) return;
        await MutateAsync(() => UpdateEntryAsync(running, change(running.Request())));
    }

    private void OnTimerChanged(TimeEntryResponse? stopped)
    {
        TimerChanged?.Invoke();
        if (stopped is not null) Stopped?.Invoke(stopped);
    }

    private void ThrowIfReadOnly()
    {
        if (ReadOnlyOrganization is { } organization)
            throw new InvalidOperationException($"{organization.Name} is read-only: time can't be added or changed.");
    }

    public async Task<ProjectResponse> CreateProjectAsync(string name)
    {
        var project = await Api!.CreateProjectAsync(WorkspaceId, new ProjectRequest { Name = name, Color = Catalog.NextColor });
        await ReloadCatalogAsync();
        return project;
    }

    public async Task<TagResponse> CreateTagAsync(string name)
    {
        var tag = await Api!.CreateTagAsync(WorkspaceId, new TagRequest { Name = name });
        await ReloadCatalogAsync();
        return tag;
    }

    // MARK: - Dialogs and pages

    /// <summary>Opens an entry, or a new one, in the editor. True when it was saved.</summary>
    public async Task<bool> EditAsync(TimeEntryResponse? entry, DateTimeOffset? start = null, DateTimeOffset? end = null,
        bool stopping = false, EditorStart? initial = null)
    {
        var editor = new EntryEditor(this, entry, start, end, stopping, initial);
        // Counts as saved on a true result, or when the editor saved and the dialog closed another
        // way.
        return await Dialogs.ShowAsync(editor, 600) is true || editor.Saved;
    }

    /// <summary>Brings the window up on the timer, ready to type.</summary>
    public async Task FocusNewEntryAsync()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        if (shell is null) return;
        if (shell.Section != Section.Timer) await shell.NavigateAsync(Section.Timer);
        shell.TimerView?.FocusDescription();
    }

    public async Task NavigateSafelyAsync(Section section)
    {
        try { if (shell is not null) await shell.NavigateAsync(section); }
        catch (Exception error) { Notify(error.Message); }
    }

    /// <summary>Reviews days; a row to change opens its editor, then the review again.</summary>
    public async Task OpenReviewAsync(ReviewScope scope)
    {
        Show();
        Activate();
        var session = new ReviewSession();
        // Each row the review hands back is edited, then the review reopens on the scope it
        // returned, until it closes without one.
        while (await Dialogs.ShowAsync(new DayReviewView(this, scope, session), 760) is DayReviewView.Changing changing)
        {
            // Saved in the editor, the row counts as handled when the review opens again.
            if (await Desktop.ChangeAsync(changing.Item)) session.Mark(changing.Item, ReviewOutcome.Changed, "Changed in the editor");
            scope = changing.Scope;
        }
    }

    /// <summary>Reviews the agents' proposals; one to edit opens in the editor, then the review again.</summary>
    public async Task ReviewProposalsAsync()
    {
        while (await Dialogs.ShowAsync(new ProposalReview(this), 720) is AgentProposal proposal)
        {
            var entry = Proposals.Entry(proposal.EntryId);
            var request = Proposals.Request(proposal);
            var editor = new EntryEditor(this, entry, request.Start, request.Stop, false, new EditorStart(Proposed: request));
            if (await Dialogs.ShowAsync(editor, 600) is true || editor.Saved)
                await Proposals.SavedInEditorAsync(proposal, editor.SavedEntryId);
        }
        // Forgets what was accepted, so Undo can't reach proposals from a review that has ended.
        Proposals.EndReview();
    }

    /// <summary>What the agents' logs hold, the first time they are found or when asked.</summary>
    public async Task ShowLogsFoundAsync()
    {
        if (await Dialogs.ShowAsync(new AgentLogsOnboarding(this), 640) is ReviewScope scope)
            await OpenReviewAsync(scope);
    }

    /// <summary>Opens a page of Spindle on the web in the browser.</summary>
    public void OpenWeb(string path)
    {
        if (Api is { } api) _ = Launcher.LaunchUriAsync(new Uri(api.ServerUri, path));
    }

    // MARK: - The desktop

    private async Task TickAsync()
    {
        shell?.Tick();
        // Tries a sync every 15 ticks, which is 15 seconds at one tick a second. It tries only
        // when changes wait and at least one has no error.
        if (++ticks % 15 != 0 || Tracker is not { } tracker || tracker.PendingChanges.Count == 0
            || tracker.PendingChanges.All(c => c.Error is not null)) return;
        // A successful sync reads everything again. A failed one only redraws, so the waiting
        // count stays current.
        if (await tracker.SyncAsync()) await RefreshSafelyAsync();
        else RefreshViews();
    }

    /// <summary>The tray icon, drawn from the logo; a click opens the tray flyout.</summary>
    private void ShowTray()
    {
        tray = new TrayFlyout(this, () => new QuickSheet(this).Show(), Quit);
        var mark = new Border { Width = 32, Height = 32, Child = Ui.LogoMark(32) };
        // The mark is drawn outside any window, so the brushes it uses are set on it directly from
        // the application.
        foreach (var key in new[] { "LogoInkBrush", "LogoAccentBrush" }) mark.Resources[key] = Application.Current!.FindResource(key);
        // Measured and arranged by hand, since no window lays it out before it is rendered to the
        // bitmap.
        mark.Measure(new Size(32, 32));
        mark.Arrange(new Rect(0, 0, 32, 32));
        var image = new RenderTargetBitmap(new PixelSize(32, 32));
        image.Render(mark);
        trayIcon = new TrayIcon();
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { trayIcon });
        trayIcon.Icon = new WindowIcon(image);
        trayIcon.ToolTipText = "Spindle";
        trayIcon.Clicked += (_, _) => tray.Toggle();
    }

    /// <summary>The shortcuts from any app, in the order of their ids, with what each does.</summary>
    private (string? Text, Func<Task> Run)[] Shortcuts =>
    [
        (Preferences.QuickEntryShortcut, () => { new QuickSheet(this).Show(); return Task.CompletedTask; }),
        (Preferences.ToggleTimerShortcut, () => Running is null ? StartAsync(new CreateTimeEntryRequest()) : StopAsync()),
        (Preferences.NewEntryShortcut, FocusNewEntryAsync),
    ];

    /// <summary>Registers the shortcuts from any app with Windows, or none; those Windows refuses are named in <see cref="ShortcutProblem"/>.</summary>
    private void RegisterShortcuts(bool on)
    {
        // Nothing is registered without a native window handle.
        if (!OperatingSystem.IsWindows() || TryGetPlatformHandle()?.Handle is not { } window) return;
        var refused = new List<string?>();
        for (var id = 1; id <= 3; id++)
        {
            // Each id is cleared first, so changed keys replace the old ones and turning off
            // leaves none.
            WindowsDesktop.UnregisterShortcut(window, id);
            var text = Shortcuts[id - 1].Text;
            // Empty or unreadable text is skipped and never reported. Only keys Windows refuses
            // are named.
            if (on && NativeShortcut.Parse(text) is { } keys && !WindowsDesktop.RegisterShortcut(window, id, keys)) refused.Add(text);
        }
        shortcutProblem = refused.Count == 0 ? null : $"Another app already uses {string.Join(", ", refused)}. Choose other keys.";
    }

    /// <summary>Ends Spindle, taking a downloaded update on the way out.</summary>
    public void Quit()
    {
        // Set first, so OnClosing lets the window close instead of hiding it in the tray.
        quitting = true;
        RegisterShortcuts(false);
        Updates.OnExit();
        trayIcon?.Dispose();
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>A closed window stops its clocks and its live connection.</summary>
    protected override void OnClosed(EventArgs e)
    {
        ticking.Stop();
        Desktop.Stop();
        // Live is cleared before disposal starts, and the disposal is not awaited.
        if (live is { } sync) { live = null; _ = sync.DisposeAsync().AsTask(); }
        base.OnClosed(e);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Minimized to the tray, Spindle keeps tracking; Quit ends it.
        if (!quitting && Preferences.MinimizeToTray && trayIcon is not null && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
