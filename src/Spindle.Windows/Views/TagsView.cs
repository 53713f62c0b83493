/*
 * Shows the workspace's tags as a catalog page. Toolbar builds a count label and a "New tag"
 * button, shown only when the rules allow creating tags. Render fills in that count, then shows
 * either an empty state or a one-column table. Admins also get a per-row menu to rename or delete
 * a tag, and opening a row starts the rename.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Spindle.Core;

namespace Spindle.Windows.Views;

/// <summary>
/// Tags that cut across projects, such as meeting or review.
/// </summary>
public sealed class TagsView(MainWindow owner) : CatalogPage(owner, "Tags", "Labels that cut across projects, such as meeting, review or overtime.")
{
    /// <summary>
    /// Created in Toolbar, so Render checks it for null in case Render runs before Toolbar.
    /// </summary>
    private TextBlock? count;

    protected override Control Toolbar()
    {
        count = Ui.Text("", "secondary");
        var add = Ui.Spoken(Ui.Button(
            Ui.Labeled("IconAdd", "New tag"),
            async () =>
            {
                if (await AskName("New tag", "e.g. meeting", "Add tag", "") is { } name)
                {
                    await Change(() => owner.CreateTagAsync(name), $"Tag “{name}” added", "Couldn't change the tag.");
                }
            },
            owner.Notify,
            "primary"),
            "New tag");
        add.IsVisible = owner.Rules.CanCreateTags;
        // The null fills the stretching middle column, which pushes the button to the right edge.
        return Ui.Columns("Auto,*,Auto", 12, [Ui.Centered(count), null!, add]);
    }

    protected override void Render()
    {
        var tags = owner.Catalog.SortedTags;
        if (count is not null)
        {
            // Picks the singular only for exactly one, so 1 gives "1 tag" and 0 gives "0 tags".
            count.Text = tags.Length == 1 ? "1 tag" : $"{tags.Length} tags";
        }
        if (tags.Length == 0)
        {
            ShowEmpty("IconTag", "No tags yet", "Labels that cut across projects, such as meeting, review or overtime.");
            return;
        }
        ShowTable("*", ["Tag"],
            tags.Select(tag =>
            {
                Control[] cells = [Ui.Row(8,
                    Ui.Centered(Ui.Icon("IconTag", "secondary", "small")),
                    Ui.Centered(Ui.Text(tag.Name, "medium")))];
                MenuFlyout? flyout = null;
                Func<Task>? open = null;
                // Non-admins get neither a menu nor an open action, even when they may create
                // tags.
                if (owner.IsAdmin)
                {
                    flyout = new MenuFlyout();
                    flyout.Items.Add(CatalogPage.Item("Rename…", "IconEdit", Rename, enabled: true));
                    flyout.Items.Add(new Separator());
                    flyout.Items.Add(CatalogPage.Item("Delete…", "IconDelete", Delete, enabled: true));
                    // Opening a row runs the same rename dialog as the menu item.
                    open = Rename;
                }
                return (cells, flyout, open);

                // Local functions capture this row's tag, so each menu acts on its own tag.
                async Task Rename()
                {
                    if (await AskName("Rename tag", "e.g. meeting", "Save", tag.Name) is { } renamed)
                    {
                        // Passes null where add and delete pass a success message.
                        await Change(() => owner.Api.UpdateTagAsync(owner.WorkspaceId, tag.Id, new TagRequest { Name = renamed }), null, "Couldn't change the tag.");
                    }
                }

                async Task Delete()
                {
                    if (await owner.ConfirmAsync($"Delete the tag “{tag.Name}”?",
                        "It is removed from every time entry that has it. The time itself stays.",
                        "Delete tag", true))
                    {
                        await Change(() => owner.Api.DeleteTagAsync(owner.WorkspaceId, tag.Id), $"“{tag.Name}” deleted", "Couldn't delete the tag.");
                    }
                }
            }));
    }
}
