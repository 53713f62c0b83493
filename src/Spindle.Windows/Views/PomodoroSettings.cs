/*
 * Builds a Pomodoro settings panel whose switches and spinners start from the signed-in account's
 * preferences, or from a new preferences record when none is loaded. Save fetches the account
 * again and copies its week, date, time and duration formats into the update, so only the Pomodoro
 * fields take their values from this panel. It then reloads the account and shows a success
 * notice.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Spindle.Core;

namespace Spindle.Windows.Views;

/// <summary>
/// Pomodoro settings. These ride along on the account's shared preferences record, so they
/// roam to every device.
/// </summary>
public sealed class PomodoroSettings : UserControl
{
    public PomodoroSettings(MainWindow owner)
    {
        // When no account is loaded, a default record is used instead. Math.Max below lifts a
        // stored value that is too low up to the spinner's minimum, so a stored 0 focus minutes
        // shows as 5.
        var p = owner.Me?.Preferences ?? new PreferencesResponse();
        var enabled = new ToggleSwitch { Name = "PomodoroEnabled", IsChecked = p.PomodoroEnabled, OnContent = "On", OffContent = "Off" };
        // Steps of 5 between 5 and 180. FormatString "0" shows whole numbers, which fits the int
        // cast on save.
        var focus = new NumericUpDown
        {
            Minimum = 5,
            Maximum = 180,
            Increment = 5,
            Value = Math.Max(5, p.PomodoroMinutes),
            Width = 140,
            FormatString = "0",
        };
        var rest = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 60,
            Increment = 1,
            Value = Math.Max(1, p.PomodoroBreakMinutes),
            Width = 140,
            FormatString = "0",
        };
        var autoStop = new ToggleSwitch { IsChecked = p.PomodoroAutoStop, OnContent = "On", OffContent = "Off" };

        var save = Ui.Named(Ui.Button("Save", async () =>
        {
            // WeekStart is deliberately resent, not echoed from the account copy this
            // window may have loaded before the other panel changed it.
            var current = (await owner.Api.GetMeAsync()).Preferences;
            // The spinner values are nullable, so an emptied field is sent as 25 focus or 5 break
            // minutes. The switches count as on only when IsChecked is exactly true.
            await owner.Api.UpdatePreferencesAsync(new PreferencesRequest
            {
                WeekStart = current.WeekStart,
                DateFormat = current.DateFormat,
                TimeFormat = current.TimeFormat,
                DurationFormat = current.DurationFormat,
                PomodoroEnabled = enabled.IsChecked == true,
                PomodoroMinutes = (int)(focus.Value ?? 25),
                PomodoroBreakMinutes = (int)(rest.Value ?? 5),
                PomodoroAutoStop = autoStop.IsChecked == true,
            });
            await owner.ReloadAccountAsync();
            owner.Notify("Pomodoro saved", Shell.NoticeKind.Success);
        }, owner.Notify, "primary"), "SavePomodoro");
        save.HorizontalAlignment = HorizontalAlignment.Left;

        Content = Ui.Stack(
            0,
            SettingsView.Section("Pomodoro",
                SettingsView.Card("IconTimer", "Use the Pomodoro", "Work in focused intervals with short breaks. You get a reminder when each interval ends.", enabled),
                SettingsView.Card(null, "Focus", "Minutes in each interval.", focus),
                SettingsView.Card(null, "Break", "Minutes between intervals.", rest),
                SettingsView.Card(null, "Stop the timer when a focus interval ends", null, autoStop),
                SettingsView.Footer("These settings are your account's, the same on every device.")),
            Ui.Margin(save, 0, 16, 0, 0));
    }
}
