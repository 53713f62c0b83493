using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Spindle.Windows.Views;

/// <summary>
/// Completes the description as the user types, offering the project's own
/// most-used phrasings in a popup under the box.
///
/// Completions only ever come from the server: once the box stops changing for
/// a moment, the server is asked for the handful of phrasings that match what
/// is there, and the popup appears when it said a helpful thing. Offline,
/// or with nothing to offer, the popup simply never opens and the box
/// behaves as before — the completion is a convenience, never a gate.
/// </summary>
public sealed class DescriptionCompletion
{
    private readonly MainWindow owner;
    private readonly TextBox box;
    private readonly Func<Guid?> projectId;
    private readonly Popup popup;
    private readonly StackPanel list = new() { Spacing = 1 };
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(150) };

    private string[] options = [];
    private int highlighted = -1;
    /// <summary>
    /// Every lookup and every Close takes the next value. A reply whose ticket is no longer current
    /// is dropped, so only the newest request can fill the popup.
    /// </summary>
    private int lookup;
    /// <summary>
    /// True only while Pick writes the chosen text. That write must not start a fresh lookup, which
    /// would reopen the popup over the choice.
    /// </summary>
    private bool picking;

    /// <summary>
    /// Attaches the completion to a description box. The returned control
    /// takes the box's place in its column; the box and its popup are
    /// siblings in it, so the popup never costs the row any height.
    /// </summary>
    public static Control Attach(MainWindow owner, TextBox box, Func<Guid?> projectId)
    {
        var completion = new DescriptionCompletion(owner, box, projectId);

        return new Panel
        {
            Children =
            {
                box,
                completion.popup,
            },
        };
    }

    private DescriptionCompletion(MainWindow owner, TextBox box, Func<Guid?> projectId)
    {
        this.owner = owner;
        this.box = box;
        this.projectId = projectId;

        popup = new Popup
        {
            PlacementTarget = box,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 4,
            // Focus stays in the box while the user types, so the popup must
            // not steal clicks or dismiss itself when they touch it.
            IsLightDismissEnabled = false,
            Child = Ui.Classed(new Border { Child = list, Padding = new Avalonia.Thickness(5) }, "flyout"),
        };

        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && box.IsFocused && !picking)
                Restart();
        };

        // Closing waits 200 ms so that a click on a popup row, which takes focus from the box,
        // still reaches the row first.
        box.LostFocus += (_, _) =>
            DispatcherTimer.RunOnce(Close, TimeSpan.FromMilliseconds(200));

        // Tunnel routing sees these keys before the TextBox acts on them, for example before Up or
        // Down moves the caret.
        box.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);

        debounce.Tick += async (_, _) =>
        {
            debounce.Stop();
            await LookUpAsync();
        };
    }

    private void Restart()
    {
        debounce.Stop();
        debounce.Start();
    }

    private async Task LookUpAsync()
    {
        var typed = (box.Text ?? "").Trim();
        var ticket = ++lookup;

        string[] found;
        try
        {
            // An empty box asks the server nothing and ends with an empty list, so the popup
            // closes.
            found = typed.Length == 0
                ? []
                : await owner.Api.GetDescriptionSuggestionsAsync(
                    owner.WorkspaceId, typed, projectId(), 8);
        }
        catch (Exception)
        {
            // Offline, unconfigured or overloaded: no popup, not an error.
            found = [];
        }

        // The box may have moved on while the server was answering — its candidates
        // still stem from the old text and must be ignored — or lost focus.
        if (ticket != lookup || !box.IsFocused)
            return;

        // Matches are checked against the text as it is now, not as it was sent. A candidate equal
        // to it, ignoring case, would complete nothing: with "review" typed, the server's "Review"
        // is dropped and "Review notes" is kept.
        var now = (box.Text ?? "").Trim();

        // Only what would still be worth showing now.
        options = found.Where(d => d.Contains(now, StringComparison.CurrentCultureIgnoreCase)
            && !d.Equals(now, StringComparison.CurrentCultureIgnoreCase)).ToArray();

        highlighted = -1;
        Render();
        popup.IsOpen = options.Length > 0;
    }

    private void Render()
    {
        list.Children.Clear();
        // As wide as the box, but never narrower than 240.
        popup.Width = Math.Max(box.Bounds.Width, 240);

        for (var i = 0; i < options.Length; i++)
        {
            var text = options[i];
            // All iterations share the for variable. Without this copy, every handler would see
            // options.Length.
            var position = i;

            var row = Ui.Classed(new Button { Content = Ui.Text(text), Padding = new Avalonia.Thickness(8, 6) }, "row");
            row.PointerEntered += (_, _) => Highlight(position);
            row.Click += (_, _) => Pick(text);

            list.Children.Add(row);
        }
    }

    private void Highlight(int index)
    {
        highlighted = index;
        for (var i = 0; i < list.Children.Count; i++)
        {
            if (i == index)
                list.Children[i].Classes.Add("highlighted");
            else
                list.Children[i].Classes.Remove("highlighted");
        }
    }

    private void Pick(string text)
    {
        Close();
        picking = true;
        box.Text = text;
        box.CaretIndex = text.Length;
        picking = false;
        box.Focus();
    }

    private void Close()
    {
        lookup++;
        debounce.Stop();
        popup.IsOpen = false;
        highlighted = -1;
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Cases are tried in order. Down moves the highlight while there are options; with
            // none, it asks again if the box holds text.
            case Key.Down when options.Length > 0:
                popup.IsOpen = true;
                // Stops at the last option instead of wrapping.
                Highlight(Math.Min(highlighted + 1, options.Length - 1));
                break;
            case Key.Down when (box.Text ?? "").Trim().Length > 0:
                Restart();
                break;
            case Key.Up when popup.IsOpen && highlighted >= 0:
                // Up from the first option reaches -1, meaning no highlight, so Enter then goes to
                // the box.
                Highlight(highlighted - 1);
                break;
            case Key.Enter when popup.IsOpen && highlighted >= 0 && highlighted < options.Length:
                Pick(options[highlighted]);
                break;
            case Key.Escape when popup.IsOpen:
                Close();
                break;
            // Other keys stay unhandled and reach the TextBox as typing.
            default:
                return;
        }

        e.Handled = true;
    }
}
