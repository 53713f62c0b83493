/*
 * Builds a searchable list that asks the rows callback again on every search change, turning
 * choice rows into buttons and adding other rows as they are. The highlighted row is kept by id,
 * so it survives a rebuild only when the callback returns that id again, and typing clears it.
 * Mouse hover and the arrow keys both go through Highlight, and clicks and Enter both go through
 * PickAsync. Show hooks Done to hiding the flyout, so Escape or a caller's Close dismisses it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Spindle.Windows.Views;

/// <summary>A search box over a selectable list, shown in a flyout. Rows are either plain content (headers, dividers) or choices whose Pick runs when the row is clicked or chosen with the keyboard.</summary>
internal sealed class PickerList : UserControl
{
    /// <summary>
    /// Receives the trimmed search text and is called again on every Render.
    /// </summary>
    private readonly Func<string, IReadOnlyList<PickerRow>> rows;
    /// <summary>
    /// Maps the trimmed term to the message shown when no choice rows come back.
    /// </summary>
    private readonly Func<string, string> empty;
    private readonly StackPanel list = new() { Spacing = 1, Margin = new(4) };
    private readonly ScrollViewer scroller;
    /// <summary>
    /// The last result of rows, which OnKey reads so that keyboard navigation follows what is on
    /// screen.
    /// </summary>
    private IReadOnlyList<PickerRow> shown = [];
    private string? highlighted;

    /// <summary>Raised when the picker is finished and its flyout should close.</summary>
    public event Action? Done;

    public PickerList(string placeholder, Func<string, IReadOnlyList<PickerRow>> rows, Func<string, string> empty,
        double width = 340, double height = 380)
    {
        this.rows = rows;
        this.empty = empty;
        Width = width;
        Search = Ui.Classed(new TextBox { PlaceholderText = placeholder, Name = "PickerSearch" }, "bare");
        var search = Ui.Columns("Auto,*", 8, Ui.Centered(Ui.Icon("IconSearch", "secondary")), Search);
        search.Margin = new(12, 10);
        // Leaves room for the search row and divider; the default height of 380 gives the scroller
        // a limit of 330.
        scroller = new() { Content = list, MaxHeight = height - 50 };

        var panel = new DockPanel();
        panel.Children.Add(Ui.Dock(search, Dock.Top));
        panel.Children.Add(Ui.Dock(Ui.Divider(), Dock.Top));
        panel.Children.Add(scroller);
        Content = panel;

        // The highlight is dropped before rebuilding, so a row filtered away does not stay as the
        // Enter target.
        Search.TextChanged += (_, _) => { highlighted = null; Render(); };
        Search.KeyDown += OnKey;
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Search.Focus());
        Render();
    }

    public TextBox Search { get; }

    public void Close() => Done?.Invoke();

    public void Render()
    {
        shown = rows(Search.Text?.Trim() ?? "");
        list.Children.Clear();
        foreach (var row in shown)
        {
            if (!row.IsChoice) { list.Children.Add(row.Content); continue; }
            var check = row.Checked ? Ui.Centered(Ui.Icon("IconCheckmark", "brand", "small")) : null;
            var button = Ui.Classed(new Button
            {
                Content = Ui.Columns("*,Auto", 8, row.Content, check),
                Padding = new(8, 5), Tag = row.Id,
            }, "row");
            // Restores the highlight after a rebuild when the same id is still listed.
            if (row.Id == highlighted) button.Classes.Add("highlighted");
            if (row.Content is TextBlock text && text.Text is { } spoken) Ui.Spoken(button, spoken);
            button.PointerEntered += (_, _) => Highlight(row.Id);
            button.Click += async (_, _) => await PickAsync(row);
            list.Children.Add(button);
        }
        if (!shown.Any(r => r.IsChoice))
            list.Children.Add(Ui.Margin(Ui.Text(empty(Search.Text?.Trim() ?? ""), "secondary"), 8, 8, 8, 8));
    }

    private void Highlight(string id)
    {
        highlighted = id;
        foreach (var button in list.Children.OfType<Button>())
        {
            // Buttons are matched through the Tag that Render set to the row id, and BringIntoView
            // scrolls the match into view in the scroller.
            if (Equals(button.Tag, id)) { button.Classes.Add("highlighted"); button.BringIntoView(); }
            else button.Classes.Remove("highlighted");
        }
    }

    private async Task PickAsync(PickerRow row)
    {
        // Rows without a Pick action do nothing when chosen.
        if (row.Pick is null) return;
        try { await row.Pick(); }
        catch (Exception error)
        {
            Search.Text = "";
            // The error goes first in the list, above every row.
            list.Children.Insert(0, Ui.Margin(Ui.Wrapped(error.Message, "critical", "caption"), 8, 4, 8, 4));
        }
    }

    private async void OnKey(object? sender, KeyEventArgs e)
    {
        var choices = shown.Where(r => r.IsChoice).ToArray();
        // This is -1 when nothing is highlighted or the highlighted id is no longer among the
        // choices.
        var at = Array.FindIndex(choices, r => r.Id == highlighted);
        switch (e.Key)
        {
            case Key.Down when choices.Length > 0:
                // With nothing highlighted, Down goes to the first choice, and on the last choice
                // it stays there.
                Highlight(choices[Math.Min(at + 1, choices.Length - 1)].Id);
                break;
            case Key.Up when choices.Length > 0:
                // With nothing highlighted, Up goes to the last choice, and on the first choice it
                // stays there.
                Highlight(choices[Math.Max((at < 0 ? choices.Length : at) - 1, 0)].Id);
                break;
            case Key.Enter:
                // Without a highlight, Enter picks only when exactly one choice other than
                // "create" is listed. Take(2) stops counting after two, so a project plus a create
                // row picks the project.
                var row = at >= 0 ? choices[at]
                    : choices.Where(r => r.Id != "create").Take(2).Count() == 1
                        ? choices.First(r => r.Id != "create") : null;
                if (row is not null) await PickAsync(row);
                break;
            case Key.Escape: Close(); break;
            // Other keys are left unhandled, so the TextBox still receives typing.
            default: return;
        }
        e.Handled = true;
    }

    public static Flyout Show(Control anchor, PickerList picker)
    {
        var flyout = new Flyout { Content = picker, Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.FlyoutPresenterClasses.Add("picker");
        // Done hides this flyout, so Close from inside the picker dismisses it.
        picker.Done += flyout.Hide;
        flyout.ShowAt(anchor);
        return flyout;
    }
}
