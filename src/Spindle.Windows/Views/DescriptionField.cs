/*
 * Provides a description text box with a flyout of up to eight earlier entries that match the
 * typed text. Typing or focusing restarts a 150 ms debounce, and each tick runs one lookup that
 * asks the server and, if that throws, falls back to the owner's loaded entries. The results are
 * filtered again, drawn as rows and shown in the popup. The keyboard and the mouse share the
 * highlighted index, and choosing a row raises Picked. Enter with nothing highlighted raises
 * Submitted instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// The timer's description box. While it is focused, it offers up to eight previous entries that match
/// what was typed, by description or project name. They come from the server, or from the workspace's
/// loaded entries when the server can't be asked. Picking one hands it to whoever listens.
/// </summary>
public sealed class DescriptionField : UserControl
{
    private readonly MainWindow owner;
    private readonly TextBox box;
    private readonly Popup popup;
    private readonly StackPanel list = new() { Spacing = 1 };
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private TimeEntrySuggestion[] suggestions = [];
    /// <summary>
    /// Index of the highlighted row in suggestions, or -1 when no row is highlighted.
    /// </summary>
    private int highlighted = -1;
    /// <summary>
    /// Counter of lookups started, used to discard replies that a newer lookup has overtaken.
    /// </summary>
    private int lookup;

    public DescriptionField(MainWindow owner)
    {
        this.owner = owner;
        box = Ui.Named(Ui.Classed(new TextBox { PlaceholderText = "What are you working on?", MaxLength = 3000 }, "bare", "large"), "TimerDescription");
        box.VerticalAlignment = VerticalAlignment.Center;
        // Assigning Text while the box isn't focused clears the highlight but starts no lookup.
        box.TextChanged += (_, _) => { highlighted = -1; if (box.IsFocused) Restart(); };
        box.GotFocus += (_, _) => Restart();
        // The close is delayed by 200 ms rather than done at once, which keeps the rows in place
        // for a click on a row that takes focus from the box.
        box.LostFocus += (_, _) => DispatcherTimer.RunOnce(() => popup.IsOpen = false, TimeSpan.FromMilliseconds(200));
        box.KeyDown += OnKey;
        // Stopping the timer first makes it fire once per pause instead of repeating every 150 ms.
        debounce.Tick += async (_, _) => { debounce.Stop(); await LookUpAsync(); };

        var flyout = Ui.Classed(new Border
        {
            Child = Ui.Stack(2, Ui.Margin(Ui.Text("Previous entries", "sectionHeader"), 8, 4, 0, 2), list),
            Padding = new Thickness(5),
            Width = 560
        }, "flyout");
        popup = new Popup
        {
            Child = flyout,
            PlacementTarget = box,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 8,
            IsLightDismissEnabled = false
        };
        Content = new Panel { Children = { box, popup } };
    }

    public DescriptionField(MainWindow owner, Action submitted, Action<TimeEntrySuggestion> picked) : this(owner)
    {
        Submitted += submitted;
        Picked += picked;
    }

    public TextBox Box => box;
    public string Text { get => box.Text ?? ""; set => box.Text = value; }

    public event Action? Submitted;
    public event Action<TimeEntrySuggestion>? Picked;

    /// <summary>Reconsider suggestions after a pause, so quick typing doesn't flash a flyout and the server isn't asked on every key.</summary>
    private void Restart() { debounce.Stop(); debounce.Start(); }

    /// <summary>Prefer the server's suggestions for the query as typed, matching on the project name too; fall back to this workspace's loaded entries when it's unavailable.</summary>
    private async Task LookUpAsync()
    {
        var term = Text.Trim();
        // For example, typing "me" starts lookup 1 and then "mee" starts lookup 2. When lookup 1
        // finishes, lookup already equals 2, so its results are dropped.
        var ticket = ++lookup;
        TimeEntrySuggestion[] found;
        try
        {
            found = await owner.Api.GetTimeEntrySuggestionsAsync(owner.WorkspaceId, term);
        }
        catch (Exception)
        {
            // Any failure of the server call falls back to the local entries. These have only been
            // filtered by description, so the check below can still match them by project name.
            found = Recent(term);
        }
        if (ticket != lookup || !box.IsFocused)
            return;
        // Server results are filtered too. An empty term keeps everything, and a suggestion whose
        // project is unknown can match only by description.
        suggestions = found.Where(s => term.Length == 0 || s.Description.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                                    || (owner.Catalog.Project(s.ProjectId)?.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false))
                           .Take(8).ToArray();
        Render();
        popup.IsOpen = suggestions.Length > 0;
    }

    /// <summary>Offline fallback: the workspace's recent (non-running) entries, one per description, project, and task.</summary>
    private TimeEntrySuggestion[] Recent(string term) =>
        owner.Entries.Where(e => e.Stop != null && (term.Length == 0 || e.Description.Contains(term, StringComparison.CurrentCultureIgnoreCase)))
                     .DistinctBy(e => (e.Description, e.ProjectId, e.TaskId))
                     .Take(8)
                     .Select(e => new TimeEntrySuggestion
                     {
                         Description = e.Description,
                         ProjectId = e.ProjectId,
                         TaskId = e.TaskId,
                         TagIds = e.TagIds,
                         IsBillable = e.IsBillable,
                         Shares = e.Shares
                     }).ToArray();

    private void Render()
    {
        list.Children.Clear();
        for (var position = 0; position < suggestions.Length; position++)
        {
            var suggestion = suggestions[position];
            // The for-loop variable is shared by every iteration, so each row's handler captures
            // its own copy.
            var index = position;
            var empty = suggestion.Description.Length == 0;
            var description = Ui.Text(empty ? "No description" : suggestion.Description, empty ? "secondary" : "");
            var project = owner.Catalog.Project(suggestion.ProjectId);
            // The project label is omitted when the project can't be found.
            Control? detail = project == null ? null : SplitViews.ProjectLabel(project, owner.Catalog.Task(suggestion.TaskId), owner.Catalog.Client(project.ClientId));
            if (detail != null)
                detail.HorizontalAlignment = HorizontalAlignment.Right;
            var row = Ui.Classed(new Button { Content = Ui.Columns("*,Auto", 12, description, detail), Padding = new Thickness(8, 6) }, "row");
            // The class is applied again after a re-render so the keyboard highlight survives new
            // results.
            if (position == highlighted)
                row.Classes.Add("highlighted");
            row.PointerEntered += (_, _) => Highlight(index);
            row.Click += (_, _) => Pick(suggestion);
            list.Children.Add(row);
        }
    }

    /// <summary>
    /// Changes only the row classes and leaves the rows in place. An index of -1 clears every
    /// highlight.
    /// </summary>
    private void Highlight(int index)
    {
        highlighted = index;
        for (var position = 0; position < list.Children.Count; position++)
        {
            if (position == index)
                list.Children[position].Classes.Add("highlighted");
            else
                list.Children[position].Classes.Remove("highlighted");
        }
    }

    private void Pick(TimeEntrySuggestion suggestion)
    {
        popup.IsOpen = false;
        highlighted = -1;
        Picked?.Invoke(suggestion);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                if (!popup.IsOpen && suggestions.Length > 0)
                    popup.IsOpen = true;
                if (suggestions.Length > 0)
                    Highlight(Math.Min(highlighted + 1, suggestions.Length - 1));
                break;
            case Key.Up:
                if (highlighted >= 0)
                    Highlight(highlighted - 1);
                break;
            case Key.Escape:
                if (popup.IsOpen)
                {
                    popup.IsOpen = false;
                    highlighted = -1;
                }
                else
                    TopLevel.GetTopLevel(this)?.Focus();
                break;
            case Key.Enter:
                // Enter picks a row only if one is highlighted and shown. Otherwise it closes the
                // flyout and submits the typed text.
                if (popup.IsOpen && highlighted >= 0 && highlighted < suggestions.Length)
                    Pick(suggestions[highlighted]);
                else
                {
                    popup.IsOpen = false;
                    Submitted?.Invoke();
                }
                break;
            default:
                // Other keys return before Handled is set, so the TextBox still receives them for
                // normal typing.
                return;
        }
        e.Handled = true;
    }
}
