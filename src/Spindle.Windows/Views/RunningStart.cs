/*
 * A flyout control for changing the start time of a running time entry. Any edit to the time field
 * clears a pending confirmation and calls Show, which re-reads the typed time and refreshes the
 * summary, warnings and save button; a one-second timer repeats that refresh while the control is
 * attached. Suggestion buttons only fill the field. SaveAsync checks the parsed time, a locked day
 * and a start over 12 hours ago, which needs a second press; it then either closes unchanged or
 * sends the new start through the owner.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>To change when the timer started, in place of editing the whole entry.</summary>
public sealed class RunningStart : UserControl
{
    readonly MainWindow owner;
    readonly TimeEntryResponse entry;
    readonly ClockField field;
    readonly TextBlock info = Ui.Text("", "secondary", "mono");
    readonly TextBlock message = Ui.Wrapped("", "caption");
    readonly Button save;
    readonly DispatcherTimer ticking = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set by the first save of a start at least 12 hours ago, and cleared by any edit, so the
    /// warning must be accepted again after a change.
    /// </summary>
    bool confirming;

    RunningStart(MainWindow owner, TimeEntryResponse entry, Action close)
    {
        this.owner = owner;
        this.entry = entry;
        Width = 310;

        field = Ui.Named(new ClockField(owner.Time, owner.Time.ClockField(entry.Start)), "RunningStartField");
        field.Width = 110;
        field.TextChanged += (_, _) => { confirming = false; Show(); };

        save = Ui.Button("Save", () => SaveAsync(close), _ => { }, "primary");
        field.Submitted += async () => await SaveAsync(close);

        var options = new WrapPanel { Orientation = Orientation.Horizontal };
        // A "last entry ended" suggestion is offered only when that entry stopped less than 24
        // hours ago.
        if (Previous() is { Stop: { } endedAt } previous && DateTimeOffset.UtcNow - endedAt < TimeSpan.FromHours(24))
        {
            var suggestion = Suggestion($"Last entry ended · {owner.Time.Clock(endedAt)}", owner.Time.ClockField(endedAt));
            ToolTip.SetTip(suggestion, previous.Description.Length == 0 ? "When the previous entry ended" : $"When “{previous.Description}” ended");
            options.Children.Add(suggestion);
        }
        foreach (var minutes in new[] { 5, 15, 30 })
            options.Children.Add(Suggestion($"{minutes} min ago", $"-{minutes}"));

        var hint = Ui.Wrapped("Type 930, 9:30 or -15 for 15 min ago. ↑ ↓ change it by a minute, with Shift by 15.", "caption", "secondary");

        Content = Ui.Stack(10,
            Ui.Text("Started at", "medium"),
            Ui.Row(8, field, save),
            info, message,
            options,
            hint);
        Padding = new Avalonia.Thickness(16);

        ticking.Tick += (_, _) => Show();
        AttachedToVisualTree += (_, _) =>
        {
            ticking.Start();
            // Focus is posted to the dispatcher instead of being set inside the attach handler, so
            // it runs after the handler has returned.
            Dispatcher.UIThread.Post(() => field.Focus());
        };
        // Stopping the timer on detach ends the refresh once the flyout closes.
        DetachedFromVisualTree += (_, _) => ticking.Stop();
        Show();
    }

    public static void Show(Control anchor, MainWindow owner, TimeEntryResponse entry)
    {
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        flyout.Content = new RunningStart(owner, entry, flyout.Hide);
        flyout.ShowAt(anchor);
    }

    Button Suggestion(string label, string value)
    {
        var button = new Button { Content = label, Margin = new Avalonia.Thickness(0, 0, 6, 6), Padding = new Avalonia.Thickness(8, 2), MinHeight = 26, FontSize = 12 };
        button.Click += (_, _) => { field.Text = value; field.Focus(); };
        return button;
    }

    /// <summary>
    /// The other entry that stopped most recently, ignoring stop times still in the future; null
    /// when there is none.
    /// </summary>
    TimeEntryResponse? Previous() => owner.Entries
        .Where(e => e.Id != entry.Id && e.Stop is { } stop && stop <= DateTimeOffset.UtcNow)
        .MaxBy(e => e.Stop);

    DateTimeOffset? Typed()
    {
        if (owner.Time.ReadStartField(field.Text ?? "") is not { } typed) return null;
        // A parsed time that shows the same clock value and lies within 60 seconds keeps the exact
        // original start. For example, a start of 9:30:42 and typed text "9:30" become
        // entry.Start, so SaveAsync sees no change and closes without an update.
        return Math.Abs((typed - entry.Start).TotalSeconds) < 60 && owner.Time.ClockOf(typed) == owner.Time.ClockOf(entry.Start)
            ? entry.Start
            : typed;
    }

    void Show()
    {
        var now = DateTimeOffset.UtcNow;
        // Text that cannot be read falls back to the current start for the display.
        var start = Typed() ?? entry.Start;
        var day = owner.Time.Day(start);
        var when = day == owner.Time.Today() ? "Today"
            : day == owner.Time.Today().AddDays(-1) ? "Yesterday"
            : UserTime.Format(day, "ddd, d MMM");

        info.Text = $"{when}, {owner.Time.Clock(start)} · {Durations.Clock((now - start).TotalSeconds)}";
        // Both style classes are removed first, so that at most one applies after this pass.
        foreach (var c in new[] { "critical", "caution" })
            message.Classes.Remove(c);
        save.Content = confirming ? "Save Anyway" : "Save";
        save.Classes.Set("primary", !confirming);
        save.Classes.Set("dangerFilled", confirming);

        // A locked day takes precedence over the 12-hour warning, which takes precedence over the
        // overlap warning.
        if (owner.Rules.IsLocked(day))
        {
            message.Text = owner.Rules.LockMessage(owner.Time);
            message.Classes.Add("critical");
        }
        else if ((now - start).TotalHours >= 12)
        {
            message.Text = "The timer would have been running for over 12 hours." + (confirming ? " Save anyway to keep it." : "");
            message.Classes.Add("caution");
        }
        else if (Previous() is { Stop: { } previousEnd } previous && (previousEnd - start).TotalSeconds >= 60)
        {
            message.Text = $"Overlaps {(previous.Description.Length == 0 ? "the previous entry" : $"“{previous.Description}”")}, which ended at {owner.Time.Clock(previousEnd)}.";
            message.Classes.Add("caution");
        }
        else message.Text = "";
        message.IsVisible = message.Text.Length > 0;
        save.IsEnabled = !owner.Rules.IsLocked(day);
    }

    async Task SaveAsync(Action close)
    {
        var now = DateTimeOffset.UtcNow;
        if (Typed() is not { } start)
        {
            message.Text = "Enter a time such as 930, 9:30 or -15 for 15 minutes ago.";
            message.Classes.Add("critical");
            message.IsVisible = true;
            return;
        }
        // Pressing Enter can still reach this point while the button is disabled, so a locked day
        // is checked again here and nothing happens.
        if (owner.Rules.IsLocked(owner.Time.Day(start))) return;
        if ((now - start).TotalHours >= 12 && !confirming)
        {
            confirming = true;
            Show();
            return;
        }
        // An unchanged start closes the flyout without sending an update.
        if (start == entry.Start)
        {
            close();
            return;
        }

        try
        {
            await owner.UpdateRunningAsync(r => r with { Start = start });
            close();
        }
        catch (Exception ex)
        {
            // On failure the flyout stays open and shows the exception text.
            message.Text = ex.Message;
            message.Classes.Add("critical");
            message.IsVisible = true;
        }
    }
}
