/*
 * Lists the workspace's clients as a table and, for admins, offers adding, renaming, archiving,
 * restoring and deleting them. Toolbar builds the archived filter checkbox and the add button, and
 * the checkbox re-runs Render whenever it changes. Render reads clients from owner.Catalog and
 * hands each row's cells, admin menu and open action to ShowTable. Every write goes through the
 * base class's Change with a success message (or null) and a failure message.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// Panel: add/rename/archive/restore (admin).
/// </summary>
public sealed class ClientsView : CatalogPage
{
    private CheckBox archived = null!;

    public ClientsView(MainWindow owner) : base(owner, "Clients",
        "The people and companies you work for. Assign them to projects.") { }

    protected override Control Toolbar()
    {
        archived = new CheckBox { Content = "Show archived" };
        archived.IsCheckedChanged += (_, _) => Render();
        var add = Ui.Spoken(Ui.Button(Ui.Labeled("IconAdd", "New client"), async () =>
        {
            var name = await AskName("New client", "e.g. Acme", "Add client");
            if (name is not null)
                await Change(() => owner.Api.CreateClientAsync(owner.WorkspaceId, new ClientRequest { Name = name }), $"Client “{name}” added", "Couldn't change the client.");
        }, owner.Notify, "primary"), "New client");
        // The admin check happens once, when the toolbar is built; for non-admins the button is
        // created but hidden.
        add.IsVisible = owner.IsAdmin;
        return Ui.Columns("Auto,*,Auto", 12, Ui.Centered(archived), null, add);
    }

    protected override void Render()
    {
        // Archived clients pass only while the box is checked. The null-conditional keeps Render
        // working if it runs before Toolbar has created the checkbox, and in that case archived
        // clients are hidden.
        var clients = owner.Catalog.Clients.Where(c => archived?.IsChecked == true || c.ArchivedAt is null)
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (clients.Length == 0)
        {
            ShowEmpty("IconBuildingMultiple", "No clients yet", "The people and companies you work for. Assign them to projects to see and bill their time together.");
            return;
        }
        ShowTable("*,180", new[] { "Client", "Projects" }, clients.Select(client =>
        {
            var cell = Ui.Row(8, Ui.Centered(Ui.Text(client.Name, "medium")));
            if (client.ArchivedAt is not null) cell.Children.Add(Ui.Classed(new Border { Child = Ui.Text("Archived", "caption") }, "chip"));
            Control[] values = { Ui.Centered(cell),
                Ui.Centered(Ui.Text(client.ActiveProjectCount == 1 ? "1 active project" : $"{client.ActiveProjectCount} active projects", "secondary")) };
            // Both stay null for non-admins, so their rows get no context menu and no open action.
            MenuFlyout? menu = null; Func<Task>? open = null;
            if (owner.IsAdmin)
            {
                menu = new MenuFlyout();
                menu.Items.Add(Item("Rename…", "IconEdit", () => Rename(client)));
                menu.Items.Add(Item(client.ArchivedAt is null ? "Archive" : "Restore", "IconArchive",
                    () => Change(() => owner.Api.UpdateClientAsync(owner.WorkspaceId, client.Id, new ClientRequest { Name = client.Name, Archived = client.ArchivedAt is null }), null, "Couldn't change the client.")));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Delete…", "IconDelete", () => Delete(client)));
                open = () => Rename(client);
            }
            return (values, menu, open);
        }));
    }

    private async Task Rename(ClientResponse client)
    {
        var renamed = await AskName("Rename client", "e.g. Acme", "Save", client.Name);
        if (renamed is not null)
            await Change(() => owner.Api.UpdateClientAsync(owner.WorkspaceId, client.Id, new ClientRequest { Name = renamed }), null, "Couldn't change the client.");
    }

    private async Task Delete(ClientResponse client)
    {
        // Confirmation comes first; declining leaves the client untouched and sends no request.
        var confirmed = await owner.ConfirmAsync($"Delete “{client.Name}”?", "Its projects stay, without a client.", "Delete client", true);
        if (confirmed)
            await Change(() => owner.Api.DeleteClientAsync(owner.WorkspaceId, client.Id), $"“{client.Name}” deleted", "Couldn't delete the client.");
    }
}
