/*
 * Drives the signed-in program through its Clients, Projects and Tags lists, and checks the
 * catalog sorting rules directly. Each UI test opens a Desk on one section. It clicks controls by
 * raising their routed click events, then polls with Desk.Until until the window shows the
 * expected row, notice or catalog state. Most steps also ask the server's API, so the window and
 * the stored data are checked together. The small static helpers are shared by all the tests: Row
 * finds a list row, Menu and Choose reach the row's menu, and Sheet fills the name sheet.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Tests;

/// <summary>
/// Each test opens its own Desk, so each gets a fresh server and data folder, and no test depends
/// on another's data.
/// </summary>
public sealed class CatalogTests
{
    [AvaloniaFact]
    public async Task ClientsAreAddedRenamedArchivedRestoredAndDeleted()
    {
        await using var desk = await Open(Section.Clients);
        Click(await Button(desk, "New client"));
        await Sheet(desk, "Acme");
        await Desk.Until(() => Row(desk, "Acme") is not null);
        Click(await Button(desk, "New client"));
        await Sheet(desk, "acme");
        // The second name differs from the first only in case, and the test expects it to be
        // refused with a notice rather than a second row.
        await Desk.Until(() => desk.Window.Notices.Current == "There's already a client named “acme”.");

        await Choose(desk, "Acme", "Rename…");
        await Sheet(desk, "Acme Ltd");
        await Desk.Until(() => Row(desk, "Acme Ltd") is not null);
        await Choose(desk, "Acme Ltd", "Archive");
        await Desk.Until(() => Row(desk, "Acme Ltd") is null);
        // Archiving keeps the client on the server: passing true asks for archived clients too,
        // and the single one must carry an ArchivedAt.
        Assert.NotNull((await desk.Window.Api!.GetClientsAsync(desk.Window.WorkspaceId, true)).Single().ArchivedAt);
        (await Get<CheckBox>(desk, _ => true)).IsChecked = true;
        await Choose(desk, "Acme Ltd", "Restore");
        // A restored row is told apart from an archived one only by the absence of its "Archived"
        // label.
        await Desk.Until(() => Row(desk, "Acme Ltd") is { } row && !row.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Archived"));

        await Choose(desk, "Acme Ltd", "Delete…");
        Click(await Found<Button>(desk, "ConfirmButton"));
        await Desk.Until(() => Row(desk, "Acme Ltd") is null);
        // An empty list even with archived clients included shows that Delete removed the client
        // rather than archiving it.
        Assert.Empty(await desk.Window.Api.GetClientsAsync(desk.Window.WorkspaceId, true));
    }

    [AvaloniaFact]
    public async Task ProjectsAndTheirTasksAreCreatedEditedArchivedRestoredAndDeleted()
    {
        await using var desk = await Open(Section.Projects);
        var api = desk.Window.Api!;
        var ws = desk.Window.WorkspaceId;
        Click(await Found<Button>(desk, "NewProject"));
        Click(await Found<Button>(desk, "SaveProject"));
        // Saving with no name must show the validation text and keep the editor open, so the name
        // can then be typed into the same form.
        await Get<TextBlock>(desk, t => t.Text == "Enter a name." && t.IsEffectivelyVisible);
        desk.Find<TextBox>("ProjectName")!.Text = "Website";
        // The estimate field has no Name and is found by its "Optional" placeholder; "10" is read
        // as hours.
        desk.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Optional").Text = "10";
        Click(desk.Find<Button>("SaveProject")!);
        await Desk.Until(() => Row(desk, "Website") is not null);
        var created = (await api.GetProjectsAsync(ws)).Single();
        // 10 hours gives 36000 seconds. The first project takes Colors[0] and is billable unless
        // changed.
        Assert.Equal((36000L, Catalog.Colors[0], true), (created.EstimateSeconds!.Value, created.Color, created.IsBillable));

        await Choose(desk, "Website", "Edit…");
        (await Found<TextBox>(desk, "ProjectName")).Text = "Website redesign";
        Click(desk.Find<Button>("SaveProject")!);
        await Desk.Until(() => Row(desk, "Website redesign") is not null);
        var edited = (await api.GetProjectsAsync(ws)).Single();
        // Renaming through the editor must keep the estimate and colour it was created with.
        Assert.Equal(("Website redesign", 36000L, created.Color), (edited.Name, edited.EstimateSeconds!.Value, edited.Color));

        await Choose(desk, "Website redesign", "Archive");
        await Desk.Until(() => Row(desk, "Website redesign") is null);
        Assert.NotNull((await api.GetProjectsAsync(ws, true)).Single().ArchivedAt);
        // "Archived" switches the list to archived projects, which is where the Restore item is
        // offered.
        Click(await Button(desk, "Archived"));
        await Choose(desk, "Website redesign", "Restore");
        // After Restore the row leaves the archived view; the next line checks on the server that
        // ArchivedAt was cleared.
        await Desk.Until(() => Row(desk, "Website redesign") is null);
        Assert.Null((await api.GetProjectsAsync(ws)).Single().ArchivedAt);

        Click(await Button(desk, "Active"));
        await Choose(desk, "Website redesign", "Tasks…");
        (await Get<TextBox>(desk, t => t.PlaceholderText == "New task")).Text = "Design";
        Click(await Button(desk, "Add task"));
        // This waits on the window's cached Catalog rather than the server, since the task row
        // appears from that cache.
        await Desk.Until(() => desk.Window.Catalog.Projects.Single().Tasks.Length == 1);
        await Desk.Until(() => TaskMenu(desk) is not null);
        // Task rows keep their menu in a context flyout on a Border, not on a button, so TaskMenu
        // finds it by its "Rename…" item.
        Click(TaskMenu(desk)!.Items.OfType<MenuItem>().First(m => (string?)m.Header == "Rename…"));
        await Sheet(desk, "Visual design");
        await Get<TextBlock>(desk, t => t.Text == "Visual design");
        (await Get<CheckBox>(desk, _ => true)).IsChecked = true;
        // Ticking the task's checkbox must reach the catalog as IsDone without any save button.
        await Desk.Until(() => desk.Window.Catalog.Projects.Single().Tasks.Single().IsDone);
        Click(TaskMenu(desk)!.Items.OfType<MenuItem>().First(m => (string?)m.Header == "Delete"));
        await Desk.Until(() => desk.Window.Catalog.Projects.Single().Tasks.Length == 0);
        // "Done" closes the task sheet, so the project row's menu is reachable again for the
        // delete.
        Click(await Button(desk, "Done"));

        await Choose(desk, "Website redesign", "Delete…");
        Click(await Found<Button>(desk, "ConfirmButton"));
        await Desk.Until(() => Row(desk, "Website redesign") is null);
        Assert.Empty(await api.GetProjectsAsync(ws, true));
    }

    [AvaloniaFact]
    public async Task TagsAreAddedRenamedAndDeleted()
    {
        await using var desk = await Open(Section.Tags);
        Click(await Button(desk, "New tag"));
        await Sheet(desk, "meeting");
        await Desk.Until(() => Row(desk, "meeting") is not null);
        Click(await Button(desk, "New tag"));
        // A name of only whitespace counts as empty and brings the same "Enter a name." message.
        await Sheet(desk, " ");
        await Get<TextBlock>(desk, t => t.Text == "Enter a name." && t.IsEffectivelyVisible);
        // Cancel closes the refused sheet so the next step can open the row's menu.
        Click(await Button(desk, "Cancel"));

        await Choose(desk, "meeting", "Rename…");
        await Sheet(desk, "review");
        await Desk.Until(() => Row(desk, "review") is not null);
        // The rename must also reach the window's cached SortedTags, not only the visible row.
        Assert.Equal("review", desk.Window.Catalog.SortedTags.Single().Name);
        await Choose(desk, "review", "Delete…");
        Click(await Found<Button>(desk, "ConfirmButton"));
        await Desk.Until(() => Row(desk, "review") is null);
        Assert.Empty(await desk.Window.Api!.GetTagsAsync(desk.Window.WorkspaceId));
    }

    [AvaloniaFact]
    public async Task AMemberIsOfferedNoAdminChanges()
    {
        await using var desk = await SignedIn();
        var (api, ws) = (desk.Window.Api!, desk.Window.WorkspaceId);
        // The data is created through the API while the account is still an admin, because a
        // member could not create it.
        await api.CreateClientAsync(ws, new ClientRequest { Name = "Acme" });
        await api.CreateTagAsync(ws, new TagRequest { Name = "meeting" });
        await api.CreateProjectAsync(ws, new ProjectRequest { Name = "Website" });
        var workspace = desk.Server.Services.GetRequiredService<SpindleServer.Store>().Workspaces.Single();
        // The server's in-memory store is edited directly to make the only member a plain Member.
        // The restart that follows lets the window load that new role.
        workspace.Members[workspace.Members.Keys.Single()] = (WorkspaceRole.Member, DateTimeOffset.UtcNow);
        await desk.RestartAsync();
        await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<ShellView>().Any());
        var shell = desk.Window.GetVisualDescendants().OfType<ShellView>().Single();

        await shell.NavigateAsync(Section.Clients);
        await Desk.Until(() => Row(desk, "Acme") is not null);
        // A null Menu means the row's last button carries no menu flyout, so a member gets no
        // rename, archive or delete actions on clients.
        Assert.Null(Menu(desk, "Acme"));
        Assert.False(desk.Window.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "New client").IsVisible);
        await shell.NavigateAsync(Section.Tags);
        await Desk.Until(() => Row(desk, "meeting") is not null);
        Assert.Null(Menu(desk, "meeting"));
        await shell.NavigateAsync(Section.Projects);
        await Desk.Until(() => Row(desk, "Website") is not null);
        // Project rows keep a menu for members, but only with these two items and no edit, archive
        // or delete.
        Assert.Equal(["Tasks…", "Members and rates on the web…"], Menu(desk, "Website")!.Items.OfType<MenuItem>().Select(m => m.Header as string));
    }

    /// <summary>
    /// A plain Fact with no window: Catalog is built directly from response objects.
    /// </summary>
    [Fact]
    public void ProjectsGroupNoClientFirstThenByClientAndNewOnesTakeTheNextColour()
    {
        var (acme, zeta) = (new ClientResponse { Id = Guid.NewGuid(), Name = "acme" }, new ClientResponse { Id = Guid.NewGuid(), Name = "Zeta" });
        ProjectResponse P(string name, ClientResponse? client, bool archived = false) =>
            new() { Id = Guid.NewGuid(), Name = name, ClientId = client?.Id, ArchivedAt = archived ? DateTimeOffset.UtcNow : null };
        var old = P("Old", zeta, archived: true);
        var catalog = new Catalog([P("b", zeta), P("Site", acme), P("A", zeta), P("Admin", null), old], [zeta, acme], []);

        // The no-client group comes first, shown here as "". Clients sort without regard to case,
        // so "acme" comes before "Zeta" even though an ordinal sort would put "Zeta" first.
        Assert.Equal(["", "acme", "Zeta"], catalog.ProjectGroups().Select(g => g.Client?.Name ?? ""));
        // Within a group projects also sort without regard to case, and the archived "Old" is left
        // out.
        Assert.Equal(["A", "b"], catalog.ProjectGroups()[2].Projects.Select(p => p.Name));
        // Passing an archived project's id keeps that one project in its group, after the active
        // ones.
        Assert.Equal(["A", "b", "Old"], catalog.ProjectGroups(old.Id)[2].Projects.Select(p => p.Name));
        // The expected index follows the project count: five projects, the archived one included,
        // expect Colors[5], and fifteen projects expect Colors[0] again.
        Assert.Equal(Catalog.Colors[5], catalog.NextColor);
        Assert.Equal(Catalog.Colors[0], new Catalog([.. Enumerable.Range(0, 15).Select(i => P($"{i}", null))], [], []).NextColor);
    }

    private static Task<Desk> SignedIn() => Desk.SignedInAsync();

    /// <summary>
    /// Signs in first, because the shell only exists once the window is signed in.
    /// </summary>
    private static async Task<Desk> Open(Section section)
    {
        var desk = await SignedIn();
        await desk.Window.GetVisualDescendants().OfType<ShellView>().Single().NavigateAsync(section);
        return desk;
    }

    /// <summary>
    /// A MenuItem's click is a different routed event from a Button's, so the event is chosen by
    /// the control's type. Raising it directly skips pointer input.
    /// </summary>
    private static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Avalonia.Controls.Button.ClickEvent));

    /// <summary>The first control that matches, once the window shows one.</summary>
    private static async Task<T> Get<T>(Desk desk, Func<T, bool> match) where T : Control
    {
        T? found = null;
        // The assignment inside the condition keeps the match from the same poll that ended the
        // wait.
        await Desk.Until(() => (found = desk.Window.GetVisualDescendants().OfType<T>().FirstOrDefault(match)) is not null);
        return found!;
    }

    private static Task<Button> Button(Desk desk, string name) =>
        Get<Button>(desk, b => b.IsEffectivelyVisible && (AutomationProperties.GetName(b) == name || (b.Content as string) == name));

    private static Task<T> Found<T>(Desk desk, string name) where T : Control => Get<T>(desk, c => c.Name == name);

    /// <summary>Types a name into the name sheet and saves it.</summary>
    private static async Task Sheet(Desk desk, string name)
    {
        (await Found<TextBox>(desk, "SheetName")).Text = name;
        // The save button is found without waiting, because it is in the sheet that the previous
        // await already found.
        Click(desk.Find<Button>("SheetSave")!);
    }

    /// <summary>
    /// A row is a Border with the "listRow" class and any TextBlock that shows exactly the name, so
    /// a partial name never matches.
    /// </summary>
    private static Border? Row(Desk desk, string name) => desk.Window.GetVisualDescendants().OfType<Border>()
        .FirstOrDefault(b => b.Classes.Contains("listRow") && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));

    /// <summary>
    /// The menu is taken from the row's last button. The row must exist, and a missing row throws
    /// instead of returning null.
    /// </summary>
    private static MenuFlyout? Menu(Desk desk, string row) =>
        Row(desk, row)!.GetVisualDescendants().OfType<Button>().Last().Flyout as MenuFlyout;

    private static async Task Choose(Desk desk, string row, string item)
    {
        // Choose waits for the row first, because Menu does not allow for a missing row.
        await Desk.Until(() => Row(desk, row) is not null);
        Click(Menu(desk, row)!.Items.OfType<MenuItem>().First(m => (string?)m.Header == item));
    }

    private static MenuFlyout? TaskMenu(Desk desk) => desk.Window.GetVisualDescendants().OfType<Border>()
        .Select(b => b.ContextFlyout).OfType<MenuFlyout>()
        .FirstOrDefault(f => f.Items.OfType<MenuItem>().Any(m => (string?)m.Header == "Rename…"));
}
