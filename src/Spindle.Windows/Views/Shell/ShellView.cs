/*
 * Builds the main window's frame: a title-bar row of fixed height above a grid with a 260-wide
 * navigation pane and a workspace that stacks a banner over the current page. The pane is built
 * once in the constructor, and each nav button is recorded in the navigation dictionary so
 * NavigateAsync can move the "selected" class. NavigateAsync puts a fresh view for the chosen
 * section into the page, calls Refresh, and then awaits the view's load if it has one. Refresh
 * rebuilds the sidebar timer, the banner and the sync status from the owner's state. Between
 * refreshes, Tick only rewrites the elapsed text. Both calls are passed on to a page that
 * implements ILivePage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views.Shell;

/// <summary>
/// The app's frame: a title bar, its own navigation pane with the running
/// timer and an account menu at the bottom, and the current section's page.
/// </summary>
public sealed class ShellView : UserControl
{
    /// <summary>
    /// Used as the height of the shell grid's first row, which holds the title bar.
    /// </summary>
    public const double TitleBarHeight = 44;

    private readonly MainWindow owner;
    /// <summary>
    /// Filled by NavItem and keyed by section, so registering a section twice keeps only its last
    /// button.
    /// </summary>
    private readonly Dictionary<Section, Button> navigation = [];
    private readonly ContentControl page = new();
    private readonly ContentControl banner = new();
    private readonly ContentControl sidebarTimer = new();
    private readonly ContentControl syncStatus = new();
    /// <summary>
    /// The page view on show; null until the first successful NavigateAsync.
    /// </summary>
    private Control? current;

    public ShellView(MainWindow owner)
    {
        this.owner = owner;
        var pane = Pane();
        var workspace = new Border
        {
            Child = new DockPanel { Children = { Ui.Dock(banner, Dock.Top), page } },
            ClipToBounds = true,
        };
        Ui.Classed(workspace, "layer");

        var root = Ui.Columns("260,*", 0, pane, workspace);
        var shell = new Grid { RowDefinitions = new RowDefinitions($"{TitleBarHeight},*") };
        shell.Children.Add(TitleBar());
        shell.Children.Add(Ui.Row(root, 1));
        Content = shell;
        // Fills the sidebar timer, banner and sync status before any navigation. Section starts as
        // Timer, so the sidebar timer stays empty until another section is chosen.
        Refresh();
    }

    /// <summary>
    /// Set by NavigateAsync before the new view is built. Refresh reads it to hide the sidebar
    /// timer while the timer page is open.
    /// </summary>
    public Section Section { get; private set; } = Section.Timer;

    /// <summary>
    /// Null whenever the current page is any other view, or before the first navigation.
    /// </summary>
    public TimerView? TimerView => current as TimerView;

    /// <summary>
    /// Windows puts the close/min/max buttons over our title bar; the sync
    /// message keeps clear of them, or it sits under them.
    /// </summary>
    private Control TitleBar()
    {
        var brand = Ui.Row(10, Ui.Centered(Ui.LogoMark()), Ui.Centered(Ui.Text("Spindle", "caption")));
        brand.Margin = new Thickness(16, 0, 0, 0);
        // Right margin kept free for the caption buttons: 146 on Windows, where they overlay the
        // bar, and 16 elsewhere.
        var buttons = OperatingSystem.IsWindows() ? 146.0 : 16.0;
        var bar = Ui.Columns("Auto,*,Auto", 12,
            brand,
            new Border(),
            Ui.Margin(Ui.Centered(syncStatus), 0, 0, buttons, 0));
        // A transparent rather than null background lets the empty middle column take pointer
        // input, so the whole bar can be dragged.
        bar.Background = Brushes.Transparent;
        // What makes it draggable under the extended title bar.
        WindowDecorationProperties.SetElementRole(bar, WindowDecorationsElementRole.TitleBar);
        return bar;
    }

    // MARK: - Pane

    private static readonly (string Title, (Section Section, string Text, string Icon)[] Items)[] Groups =
    [
        ("Track",   [(Section.Timer, "Timer", "IconTimer"), (Section.Calendar, "Calendar", "IconCalendarLtr")]),
        ("Analyze", [(Section.Reports, "Reports", "IconDataBarVertical")]),
        ("Manage",  [(Section.Projects, "Projects", "IconFolder"), (Section.Clients, "Clients", "IconBuildingMultiple"),
                     (Section.Tags, "Tags", "IconTag")]),
    ];

    private Control Pane()
    {
        var items = Ui.Stack(2);
        items.Children.Add(Ui.Margin(WorkspaceSwitcher(), 0, 0, 0, 10));
        foreach (var (title, group) in Groups)
        {
            items.Children.Add(Ui.Margin(Ui.Text(title, "sectionHeader"), 12, 10, 0, 4));
            foreach (var (section, text, icon) in group)
                items.Children.Add(NavItem(section, text, icon));
        }

        // Below the scroll, so the timer and account are always reachable.
        var settings = NavItem(Section.Settings, "Settings", "IconSettings");

        var footer = Ui.Stack(2, sidebarTimer, Ui.Margin(Ui.Divider(), 4, 6, 4, 6), settings, Account());
        var pane = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
        pane.Children.Add(Ui.Dock(footer, Dock.Bottom));
        // Added after the docked footer because a DockPanel's last child fills the space left
        // over, so only the nav items scroll.
        pane.Children.Add(new ScrollViewer { Content = items });
        return pane;
    }

    private Button NavItem(Section section, string title, string icon)
    {
        var indicator = Ui.Centered(Ui.Classed(new Border(), "navIndicator"));
        var content = Ui.Columns("3,Auto,*", 12, indicator, Ui.Centered(Ui.Icon(icon)), Ui.Centered(Ui.Text(title)));
        content.Margin = new Thickness(-12, 0, 0, 0);
        // A click navigates within this view. The automation name follows the section, for example
        // "NavTimer".
        var item = Ui.Spoken(Ui.Named(Ui.Button(content, () => NavigateAsync(section), owner.Notify, "nav"), $"Nav{section}"), title);
        navigation[section] = item;
        return item;
    }

    private Control WorkspaceSwitcher()
    {
        // Read once at construction, so the label only changes when the shell is rebuilt. Without
        // a workspace it is empty.
        var title = Ui.Text(owner.Workspace?.Name ?? "", "medium");
        var label = Ui.Stack(0, Ui.Text("Workspace", "caption", "secondary"), title);
        var content = Ui.Columns("*,Auto", 8, label, Ui.Centered(Ui.Icon("IconChevronUpDown", "secondary", "small")));

        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 6) };
        Ui.Spoken(Ui.Named(Ui.Classed(button, "field"), "WorkspaceSwitcher"), "Workspace: " + title.Text);
        Ui.Res(button, Button.BackgroundProperty, "SubtleFillHoverBrush");

        var menu = new MenuFlyout();
        menu.Items.Add(new MenuItem { Header = "Your workspaces", IsEnabled = false });
        // A null Me leaves only the disabled heading. The current workspace is marked by matching
        // its Id with owner.WorkspaceId.
        foreach (var workspace in owner.Me?.Workspaces ?? [])
        {
            var item = new MenuItem { Header = workspace.Name, Icon = workspace.Id == owner.WorkspaceId ? Ui.Icon("IconCheckmark") : null };
            // foreach gives each iteration its own variable, so each handler switches to its own
            // workspace.
            item.Click += async (_, _) => await owner.SwitchWorkspaceAsync(workspace);
            menu.Items.Add(item);
        }
        if (owner.IsAdmin)
        {
            menu.Items.Add(new Separator());
            var create = new MenuItem { Header = "New workspace on the web…" };
            create.Click += (_, _) => owner.OpenWeb("settings");
            menu.Items.Add(create);
        }

        button.Flyout = menu;
        return button;
    }

    private Control Account()
    {
        // Me may be null; names then show as empty and the tooltip and email header as null.
        var me = owner.Me;
        var content = Ui.Columns("Auto,*", 12, Ui.Centered(Ui.Avatar(me?.FullName ?? "")), Ui.Centered(Ui.Text(me?.FullName ?? "")));
        content.Margin = new Thickness(-4, 0, 0, 0);
        var button = Ui.Spoken(Ui.Named(Ui.Classed(new Button { Content = content }, "nav"), "Account"), "Account");
        ToolTip.SetTip(button, me?.Email);

        // Opens upward from its top-left edge, because the button sits at the foot of the pane.
        var menu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft, Items =
        {
            new MenuItem { Header = me?.FullName, IsEnabled = false },
            new MenuItem { Header = me?.Email, IsEnabled = false },
            new Separator(),
        } };
        Add(menu, "Account settings", "IconPersonCircle", () => owner.NavigateSafelyAsync(Section.Settings));
        if (owner.IsAdmin)
        {
            Add(menu, "Workspace settings on the web", "IconOpen", () => owner.OpenWeb("settings"));
            Add(menu, "Team on the web", "IconPeople", () => owner.OpenWeb("team"));
        }
        Add(menu, "Open Spindle on the web", "IconOpen", () => owner.OpenWeb("timer"));
        menu.Items.Add(new Separator());
        Add(menu, "Sign out", "IconSignOut", () => owner.SignOutAsync());
        button.Flyout = menu;
        return button;
    }

    /// <summary>
    /// The action is an Action, so any Task its lambda returns is discarded and the Click handler
    /// does not wait for it.
    /// </summary>
    private static void Add(MenuFlyout menu, string header, string icon, Action action)
    {
        var item = new MenuItem { Header = header, Icon = Ui.Icon(icon) };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    // MARK: - Navigation

    public async Task NavigateAsync(Section target)
    {
        // Without an API client or a workspace, nothing changes: the Section, the selection and
        // the page stay as they were.
        if (owner.Api is null || owner.Workspace is null)
            return;
        Section = target;
        foreach (var (section, item) in navigation)
        {
            if (section == target) item.Classes.Add("selected"); else item.Classes.Remove("selected");
        }

        // Builds a new view even when the target is already shown. The default arm covers Settings
        // and any other section.
        current = target switch
        {
            Section.Timer => new TimerView(owner),
            Section.Calendar => new CalendarView(owner),
            Section.Reports => new ReportsView(owner),
            Section.Projects => new ProjectsView(owner),
            Section.Clients => new ClientsView(owner),
            Section.Tags => new TagsView(owner),
            _ => new SettingsView(owner),
        };
        page.Content = current;
        // Runs after the new page is in place, so the sidebar timer hides on the timer page and a
        // live page gets its first Refresh.
        Refresh();
        // Awaited after the page is shown, so the view appears before its data is loaded.
        if (current is ILoadable loadable)
            await loadable.LoadAsync();
    }

    /// <summary>
    /// Rebuilds the sidebar timer, the banner and the sync status from the
    /// owner's current state.
    /// </summary>
    public void Refresh()
    {
        // Shown only while a time entry is running and the timer page is not the current section.
        sidebarTimer.Content = Section == Section.Timer || owner.Running is not { } running ? null : SidebarTimer(running);
        var readOnly = owner.ReadOnlyOrganization is { } organization ? ReadOnlyBanner(organization) : null;
        // The read-only notice takes the banner slot ahead of any proposal banner.
        banner.Content = readOnly ?? ProposalViews.Banner(owner);
        syncStatus.Content = SyncStatus();
        (current as ILivePage)?.Refresh();
    }

    /// <summary>The running time moving while nothing else refreshes.</summary>
    public void Tick()
    {
        // Relies on SidebarTimer storing its elapsed TextBlock in the card's Tag. With no card, or
        // nothing running, only the page is ticked.
        if (sidebarTimer.Content is Control control && control.Tag is TextBlock label && owner.Running is { } running)
            label.Text = Durations.Clock(running.Seconds(DateTimeOffset.UtcNow));
        (current as ILivePage)?.Tick();
    }

    private Control SidebarTimer(TimeEntryResponse running)
    {
        var elapsed = Ui.Text(Durations.Clock(running.Seconds(DateTimeOffset.UtcNow)), "caption", "secondary", "mono");
        // A split entry shows one dot per part. Otherwise a single dot uses the project's colour,
        // which is null when the project is unknown to the catalog.
        var dot = running.IsSplit() ? SplitViews.Dots(owner.Catalog, running.Parts(), 7) : Ui.Dot(owner.Catalog.Project(running.ProjectId)?.Color, 7);
        // An empty description shows "No description" in the secondary style in its place.
        var content = Ui.Stack(2, Ui.Text(running.Description.Length == 0 ? "No description" : running.Description, "medium", running.Description.Length == 0 ? "secondary" : ""), Ui.Row(6, dot, elapsed));
        var open = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(4) };
        open.Click += async (_, _) => await owner.NavigateSafelyAsync(Section.Timer);
        var stop = Ui.Spoken(Ui.Tip(Ui.Button(Ui.Icon("IconStopFilled", "small"), () => owner.StopAsync(), owner.Notify, "stop", "small"), "Stop timer"), "Stop timer");
        var card = Ui.Card(Ui.Columns("*,Auto", 8, Ui.Spoken(Ui.Classed(open, "subtle"), "Open the running timer"), Ui.Centered(stop)), "flush");
        card.Padding = new Thickness(6, 6, 10, 6);
        // Lets Tick find and update the elapsed label without rebuilding the card.
        card.Tag = elapsed;
        return card;
    }

    /// <summary>Says that the organization's plan has ended and its time is read-only.</summary>
    private Control ReadOnlyBanner(OrganizationSummary organization)
    {
        // Members see a text that leaves restoring the plan to the owner. Every other role gets a
        // text on what can still be done, plus a link to choose a plan.
        var text = organization.Role == OrganizationRole.Member
            ? "Its trial or plan has ended, so time can't be added or changed. Everything is still here. Its owner can bring it back."
            : "Its trial or plan has ended. Everything is still here, and you can read, report and export it, but not add or change time.";
        var message = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        message.Inlines!.Add(new Run($"{organization.Name} is read-only. ") { FontWeight = Avalonia.Media.FontWeight.SemiBold });
        message.Inlines.Add(new Run(text));
        Control? choose = organization.Role == OrganizationRole.Member
            ? null : Ui.Centered(Ui.Link("Choose a plan", () => { owner.OpenWeb("plan"); return Task.CompletedTask; }, owner.Notify));
        var content = Ui.Columns("Auto,*,Auto", 10, Ui.Centered(Ui.Icon("IconLockClosed", "critical")), message, choose);
        return Ui.Named(Ui.Classed(new Border { Child = content }, "banner"), "ReadOnlyBanner");
    }

    /// <summary>
    /// Being offline takes precedence over pending changes. Online with nothing pending returns
    /// null, which leaves the title bar slot empty.
    /// </summary>
    private Control? SyncStatus()
    {
        var pending = owner.PendingCount;
        if (owner.IsOffline)
        {
            // For example, 3 pending changes reads "Offline · 3 waiting" and 0 reads just
            // "Offline".
            var offline = Ui.Row(6, Ui.Centered(Ui.Icon("IconCloudOff", "secondary", "small")), Ui.Text(pending > 0 ? $"Offline · {pending} waiting" : "Offline", "caption", "secondary"));
            return Ui.Tip(offline, pending > 0
                ? "Spindle can't reach the server. Your changes are kept on this PC and sync when it's back."
                : "Spindle can't reach the server. You can go on tracking; changes sync when it's back.");
        }
        if (pending > 0)
        {
            // A button, so this is a way in to the waiting changes rather
            // than a line of decoration.
            var button = Ui.Button(Ui.Row(6, Ui.Centered(Ui.Icon("IconArrowSync", "small")), Ui.Text($"{pending} waiting to sync", "caption")), () => NavigateAsync(Section.Settings), owner.Notify, "subtle");
            button.Padding = new Thickness(8, 2);
            button.MinHeight = 24;
            return Ui.Tip(button, "Open the changes waiting to sync");
        }
        return null;
    }
}
