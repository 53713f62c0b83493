/*
 * Builds a searchable multiselect list of tags. Its selection is kept in a local list that the
 * toggle and create actions share. Every change passes the whole selection to onChange. A create
 * row is offered only when the rules allow creating tags, the search is not empty, and no tag has
 * that name, ignoring case.
 */
using Avalonia;
using Avalonia.Controls;
using Spindle.Core;

namespace Spindle.Windows.Views;

/// <summary>The tag multiselect — search, tick, tick to untick, create when allowed.</summary>
internal static class TagPicker
{
    public static PickerList Create(MainWindow owner, Guid[] tagIds, Func<Guid[], Task> onChange)
    {
        // Copied into a list so rows can add and remove ids without touching the caller's array.
        var chosen = tagIds.ToList();
        PickerList? picker = null;
        async Task Toggle(Guid id)
        {
            // Remove returns false when the id was not ticked, so one call both unticks and tells
            // when to tick instead.
            if (!chosen.Remove(id))
            {
                chosen.Add(id);
            }

            await onChange(chosen.ToArray());
            // Redrawn after onChange so tick marks show the new selection; picker is assigned
            // before any row can be used.
            picker!.Render();
        }

        IReadOnlyList<PickerRow> Rows(string name)
        {
            // An empty search shows every tag in SortedTags order; otherwise the name must contain
            // the text, ignoring case in the current culture.
            var rows = owner.Catalog.SortedTags.Where(t => name.Length == 0 || t.Name.Contains(name, StringComparison.CurrentCultureIgnoreCase))
                .Select(t => new PickerRow(t.Id.ToString(), Ui.Text(t.Name), chosen.Contains(t.Id), () => Toggle(t.Id))).ToList();
            var exists = owner.Catalog.Tags.Any(t => string.Equals(t.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (owner.Rules.CanCreateTags && name.Length > 0 && !exists)
            {
                rows.Add(new PickerRow("create", ProjectPicker.IconRow("IconAdd", Ui.Text($"Create tag “{name}”")), false, async () =>
                {
                    var tag = await owner.CreateTagAsync(name);
                    chosen.Add(tag.Id);
                    await onChange(chosen.ToArray());
                    // Resets the search box once the new tag is created and selected.
                    picker!.Search.Text = "";
                }));
            }

            return rows;
        }

        picker = new PickerList(owner.Rules.CanCreateTags ? "Search or create tags" : "Search tags", Rows,
            name => name.Length > 0 ? "No matching tags." : (owner.Rules.CanCreateTags ? "No tags yet. Type a name to create one." : "No tags yet."),
            280, 320);
        return picker;
    }
}
