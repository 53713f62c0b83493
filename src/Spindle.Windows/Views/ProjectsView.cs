/*
 * Builds the projects page: a toolbar with a status switch, a search box, a client filter and a
 * create button, above a table of the workspace's projects narrowed by all three. Every toolbar
 * control calls Render on change, and Render is also the refresh callback handed to the editor,
 * the tasks dialog and each change, so any edit redraws the list from the owner's catalog. Render
 * treats any filter control that is still null as no filter. Estimate is a static helper that
 * draws tracked time against an estimate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Spindle.Core;
using Spindle.Platform;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// The projects of the signed-in workspace, their colour, client, tasks, and how the tracked time
/// stacks against an estimate, with the project's tasks on a double-click.
/// </summary>
public sealed class ProjectsView : CatalogPage
{
    private Segmented status = null!;
    private TextBox search = null!;
    private ComboBox client = null!;

    // The ComboBox's items are "All clients", "No client", and each client; what a selection means is which one.
    private Guid?[] clientChoices = [];

    public ProjectsView(MainWindow owner) : base(owner, "Projects", "Group your time by project, and by task within a project") { }

    protected override Control Toolbar()
    {
        status = new Segmented([("Active", "Active"), ("Archived", "Archived"), ("All", "All")], 0, _ => Render());
        search = Ui.Spoken(Ui.Tip(new TextBox { PlaceholderText = "Search", Width = 240 }, "Search projects or clients"), "Search projects or clients");
        search.TextChanged += (_, _) => Render();
        client = new ComboBox { MinWidth = 160 };
        client.SelectionChanged += (_, _) => Render();
        var create = Ui.Named(Ui.Spoken(Ui.Button(Ui.Labeled("IconAdd", "New project"), () => ProjectEditor.Show(owner, null, Render), owner.Notify, "primary"), "New project"), "NewProject");
        create.IsVisible = owner.Rules.CanCreateProjects;
        return Ui.Columns("Auto,Auto,Auto,*,Auto", 12, status, search, client, null, create);
    }

    protected override void Render()
    {
        Model.Catalog catalog = owner.Catalog;
        // The client list is rebuilt only when its length no longer equals the catalog's clients
        // plus the two fixed entries; the empty starting array guarantees a first build.
        // Rebuilding resets the selection to "All clients".
        if (client is not null && clientChoices.Length != catalog.Clients.Length + 2)
        {
            // Both arrays sort clients by name, so a ComboBox index picks the matching slot here.
            // Slot 0 is a fresh Guid no project carries, and slot 1 is null, which Equals matches
            // to projects without a client.
            clientChoices = [Guid.NewGuid(), null, .. catalog.Clients.OrderBy(c => c.Name).Select(c => (Guid?)c.Id)];
            client.ItemsSource = new[] { "All clients", "No client" }
                .Concat(catalog.Clients.OrderBy(c => c.Name).Select(c => c.Name)).ToArray();
            client.SelectedIndex = 0;
        }
        if (catalog.Projects.Length == 0)
        {
            ShowEmpty("IconFolder", "No projects yet", "Projects group your time, and tasks within them.");
            return;
        }
        string term = search?.Text?.Trim() ?? "";
        // Status index 0 keeps unarchived projects, 1 archived ones and 2 all. For example, with
        // index 1 the test becomes (ArchivedAt is null) == false, so only archived projects pass.
        // The search matches the project or client name ignoring case, and a client index of -1 or
        // 0 applies no client filter.
        ProjectResponse[] shown = catalog.Projects
            .Where(p => status is null || status.Selected == 2 || (p.ArchivedAt is null) == (status.Selected == 0))
            .Where(p => term.Length == 0 || p.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (catalog.Client(p.ClientId)?.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .Where(p => client is null || client.SelectedIndex <= 0 || Equals(p.ClientId, clientChoices[client.SelectedIndex]))
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (shown.Length == 0)
        {
            ShowEmpty("IconFolder", "No projects match", "Try another search or client.");
            return;
        }
        // Each row yields its cells, its context menu, and an action that opens the project's
        // tasks, the same as the menu's "Tasks…" item.
        ShowTable("*,160,80,90,210", ["Project", "Client", "Tasks", "Tracked", "Estimate"], shown.Select(project =>
        {
            var name = Ui.Row(8, Ui.Dot(project.Color, 10), Ui.Centered(Ui.Text(project.Name, "medium")));
            if (project.IsPrivate) name.Children.Add(Ui.Tip(Ui.Centered(Ui.Icon("IconLockClosed", "secondary", "small")), "Private"));
            if (project.IsBillable) name.Children.Add(Ui.Tip(Ui.Centered(Ui.Icon("IconMoney", "secondary", "small")), "Billable"));
            if (project.ArchivedAt is not null) name.Children.Add(new Border { Child = Ui.Text("Archived", "caption") }.Classed("chip"));
            // Only tasks not yet done are counted; with none open the cell shows a dash.
            int open = project.Tasks.Count(t => !t.IsDone);
            Control[] cells =
            [
                Ui.Centered(name),
                Ui.Centered(Ui.Text(catalog.Client(project.ClientId)?.Name ?? "—", catalog.Client(project.ClientId) is null ? "secondary" : "")),
                CatalogPage.Right(Ui.Text(open > 0 ? $"{open} open" : "—", "secondary")),
                CatalogPage.Right(Ui.Text(Durations.HoursMinutes(project.TrackedSeconds), "mono")),
                Ui.Margin(Estimate(project.TrackedSeconds, project.EstimateSeconds), 12, 0, 0, 0),
            ];
            var menu = new MenuFlyout();
            menu.Items.Add(CatalogPage.Item("Tasks…", "IconTextBulletListAdd", () => ProjectTasks.Show(owner, project.Id, Render), true));
            // Edit, archive and delete are offered only for projects the user can manage.
            if (project.CanManage)
            {
                menu.Items.Add(CatalogPage.Item("Edit…", "IconEdit", () => ProjectEditor.Show(owner, project, Render), true));
                // One API call serves both archive and restore, with its flag taken from whether
                // the project is already archived; the toast text follows the same test.
                menu.Items.Add(CatalogPage.Item(project.ArchivedAt is null ? "Archive" : "Restore", "IconArchive", () => Change(() => owner.Api.ArchiveProjectAsync(owner.WorkspaceId, project.Id, project.ArchivedAt is not null, default), project.ArchivedAt is null ? $"“{project.Name}” archived" : $"“{project.Name}” restored", "Couldn't change the project."), true));
                menu.Items.Add(new Separator());
                menu.Items.Add(CatalogPage.Item("Delete…", "IconDelete", () => DeleteAsync(project), true));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(CatalogPage.Item("Members and rates on the web…", "IconOpen", () => { owner.OpenWeb($"projects/{project.Id}"); return Task.CompletedTask; }, true));
            return (cells, menu, (Func<Task>)(() => ProjectTasks.Show(owner, project.Id, Render)));
        }).ToList());
    }

    private async Task DeleteAsync(ProjectResponse project)
    {
        // The warning names the tracked time only when there is some, since deleting keeps those
        // entries without a project.
        string consequence = project.TrackedSeconds > 0
            ? $"Its tasks are deleted. The {Durations.ShortClock(project.TrackedSeconds)} tracked on it stay, without a project. To keep the project in reports, archive it instead."
            : "Its tasks are deleted too.";
        // Declining the confirmation leaves the project untouched and skips the refresh.
        if (!await owner.ConfirmAsync($"Delete “{project.Name}”?", consequence, "Delete project", destructive: true)) return;
        await Change(() => owner.Api.DeleteProjectAsync(owner.WorkspaceId, project.Id), $"“{project.Name}” deleted", "Couldn't delete the project.");
    }

    /// <summary>The tracked total as a thin bar against the estimate, turned red where it goes past.</summary>
    internal static Control Estimate(long tracked, long? estimate)
    {
        // A missing, zero or negative estimate shows a dash, which also keeps the division below
        // from dividing by zero.
        if (estimate is not > 0) return Ui.Centered(Ui.Text("—", "secondary"));
        long budget = estimate.Value;
        bool over = tracked > budget;
        // The share is capped at a full bar. For example, 5400 seconds tracked against 3600 gives
        // 1.5, clamped to 1 and flagged over, while 1800 against 3600 fills half the bar.
        double share = Math.Clamp((double)tracked / budget, 0, 1);
        var bar = new Grid { Width = 80, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        // Each star width has a tiny floor so neither column collapses to zero at an empty or full
        // bar.
        bar.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(share, 0.0001), GridUnitType.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(1 - share, 0.0001), GridUnitType.Star));
        var track = Ui.Res(new Border { CornerRadius = new CornerRadius(3) }, Border.BackgroundProperty, "ChipBackgroundBrush");
        // The track spans both columns as the background, while the fill, added next with no
        // column set, sits in column 0 and so covers only the tracked share.
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track);
        bar.Children.Add(Ui.Res(new Border { CornerRadius = new CornerRadius(3) }, Border.BackgroundProperty, over ? "CriticalBrush" : "BrandBrush"));
        // The caption uses the critical style when tracked time exceeds the estimate, matching the
        // red fill.
        var text = Ui.Text($"{Durations.HoursMinutes(tracked)} of {Durations.HoursMinutes(budget)}", "caption", "mono", over ? "critical" : "secondary");
        return Ui.Row(8, bar, Ui.Centered(text));
    }
}
