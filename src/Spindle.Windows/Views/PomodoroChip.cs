using System;
using Avalonia.Controls;
using Spindle.Windows.Model;
namespace Spindle.Windows.Views;

/// <summary>
/// The title-bar Pomodoro indicator: the focus countdown
/// while a Pomodoro-claimed interval runs (so you can actually focus), or
/// the break countdown until the break ends; hidden when idle. Ticked by
/// the window's timer.
/// </summary>
public sealed class PomodoroChip : Border
{
    private readonly MainWindow owner;
    private readonly TextBlock text = Ui.Text("", "caption", "secondary", "mono");
    private readonly PathIcon icon = Ui.Icon("IconTimer", "secondary", "small");

    public PomodoroChip(MainWindow owner)
    {
        this.owner = owner;
        Classes.Add("chip");
        Child = Ui.Row(5, Ui.Centered(icon), Ui.Centered(text));
        Padding = new(8, 3);
        // Run once now so visibility and text are right before the window's timer first ticks.
        Tick();
    }

    /// <summary>Refresh the countdown — also called by the window's timer.</summary>
    public void Tick()
    {
        var prefs = owner.Me?.Preferences;
        // With no user loaded or Pomodoro off, the chip stays hidden even while an interval runs.
        if (prefs is null || !prefs.PomodoroEnabled)
        {
            IsVisible = false;
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // A running interval takes precedence over any break.
        if (owner.Running is { } timer)
        {
            IsVisible = true;
            // Reset every tick, since the break branch swaps the icon.
            Ui.Res(icon, PathIcon.DataProperty, "IconTimer");
            text.Text = Pomodoro.Countdown(Pomodoro.FocusLeft((now - timer.Start).TotalSeconds, prefs.PomodoroMinutes));
            ToolTip.SetTip(this, "Focus left in this interval");
        }
        else if (owner.BreakEnds is { } end && end > now)
        {
            // Shown only until BreakEnds passes; after that the chip hides.
            IsVisible = true;
            Ui.Res(icon, PathIcon.DataProperty, "IconDrinkCoffee");
            text.Text = "Break " + Pomodoro.Countdown((end - now).TotalSeconds);
            ToolTip.SetTip(this, "Break left");
        }
        else
            IsVisible = false;
    }
}
