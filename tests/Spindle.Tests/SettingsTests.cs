/*
 * Checks that settings survive a restart and that the pure helpers for shortcuts, clocks and weeks
 * behave. The UI tests drive a signed-in Desk: they set named toggles, restart the window and read
 * the values back. The workspace test registers a second account that shares its workspace,
 * switches the window to it and follows changes made by another client. Shown polls until a named
 * control exists, then returns it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Spindle.Core;
using Spindle.Windows;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;
using Spindle.Windows.Views;
using Spindle.Windows.Views.Shell;

namespace Spindle.Tests;

public sealed class SettingsTests
{
    [AvaloniaFact]
    public async Task DesktopAndPomodoroSettingsAreKeptAcrossARestart()
    {
        await using var desk = await Desk.SignedInAsync();
        async Task<T> Shown<T>(string name) where T : Control
        {
            await Desk.Until(() => desk.Find<T>(name) is not null);
            return desk.Find<T>(name)!;
        }
        await desk.Window.NavigateSafelyAsync(Section.Settings);
        (await Shown<ToggleSwitch>("MinimizeToTray")).IsChecked = false;
        (await Shown<ToggleSwitch>("DetectIdle")).IsChecked = false;
        // Show(1) switches the settings view to its second page, where the pomodoro toggle and
        // save button are found.
        desk.Window.GetVisualDescendants().OfType<SettingsView>().Single().Show(1);
        (await Shown<ToggleSwitch>("PomodoroEnabled")).IsChecked = true;
        (await Shown<Button>("SavePomodoro")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waiting until the signed-in user's preferences report the change makes sure the save has
        // gone through before the restart.
        await Desk.Until(() => desk.Window.Me!.Preferences.PomodoroEnabled);

        await desk.RestartAsync();
        await Desk.Until(() => desk.Window.GetVisualDescendants().OfType<TimerView>().Any());
        Assert.True(desk.Window.Me!.Preferences.PomodoroEnabled);
        await desk.Window.NavigateSafelyAsync(Section.Settings);
        // The toggles are read from a settings view built after the restart, so false here means
        // the value was kept, not merely left in the control.
        Assert.False((await Shown<ToggleSwitch>("MinimizeToTray")).IsChecked);
        Assert.False((await Shown<ToggleSwitch>("DetectIdle")).IsChecked);
    }

    [Fact]
    public void EveryShortcutSettingsCanSaveReadsBackAndOtherTextDoesNot()
    {
        // Four modifier sets, including all four at once, are each paired with every Key value.
        // Formatting and then parsing must return the same shortcut.
        foreach (var modifiers in new[] { KeyModifiers.Control | KeyModifiers.Alt, KeyModifiers.Control | KeyModifiers.Shift, KeyModifiers.Meta,
            KeyModifiers.Alt | KeyModifiers.Shift | KeyModifiers.Meta | KeyModifiers.Control })
            foreach (var key in Enum.GetValues<Key>())
                Assert.Equal(new NativeShortcut(modifiers, key), NativeShortcut.Parse(HotKeyText.Format(modifiers, key)));
        // Rejected texts are null, empty, a modifier with no key, an unknown modifier, an unknown
        // key name, a bare number and two keys. Each must parse to null.
        foreach (var text in new[] { null, "", "Ctrl+", "Hyper+K", "Ctrl+Nothing", "Ctrl+12", "Ctrl+A,B" })
            Assert.Null(NativeShortcut.Parse(text));
    }

    [Fact]
    public void ClocksFollowTheTimeFormatAndWeeksTheWeekStart()
    {
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        // 11:30 UTC on the last day of September falls in Berlin summer time, UTC+2. So the
        // 24-hour clock shows 13:30 and the 12-hour one 1:30 pm.
        var afternoon = new DateTimeOffset(2026, 9, 30, 11, 30, 0, TimeSpan.Zero);
        Assert.Equal("13:30", new UserTime(berlin, new PreferencesResponse { TimeFormat = "24h" }).Clock(afternoon));
        Assert.Equal("1:30 pm", new UserTime(berlin, new PreferencesResponse { TimeFormat = "12h" }).Clock(afternoon));
        // Five past midnight UTC shows as 12:05 am, so hour zero is written as 12 in the 12-hour
        // format.
        Assert.Equal("12:05 am", new UserTime(TimeZoneInfo.Utc, new PreferencesResponse { TimeFormat = "12h" }).Clock(afternoon.Date.AddMinutes(5)));

        var wednesday = new DateOnly(2026, 9, 30);
        // WeekStart takes every day number from 0 to 6. Each resulting week must open on that
        // weekday and still contain the Wednesday it was built from.
        for (var start = 0; start < 7; start++)
        {
            var week = new UserTime(berlin, new PreferencesResponse { WeekStart = start }).Week(wednesday);
            Assert.Equal((DayOfWeek)start, week[0].DayOfWeek);
            Assert.Contains(wednesday, week);
        }
    }

    [AvaloniaFact]
    public async Task SwitchingWorkspaceLoadsItsEntriesFollowsItsChangesAndIsKept()
    {
        await using var desk = await Desk.SignedInAsync();
        // Each client keeps its session in its own temporary file, so these sign-ins stay apart
        // from the window's.
        SpindleApiClient Client() => new(new HttpClient { BaseAddress = new Uri(desk.Url) }, new SessionStore(Path.GetTempFileName()));
        var bob = Client();
        await bob.RegisterAsync(new() { Email = "bob@example.com", Password = "secret123", FullName = "Bob", TimeZone = "UTC", AcceptTerms = true });
        var bobs = await bob.GetMeAsync();
        var other = bobs.Workspaces.Single().Id;
        // This test-server route adds the address that the phone client signs in with below as a
        // member of the second account's only workspace.
        await bob.PostAsync($"/stand-in/workspaces/{other}/members?email=ann@example.com");
        var start = DateTimeOffset.UtcNow.AddHours(-3);
        await desk.Window.CreateEntryAsync(new() { Description = "Own", Start = start, Stop = start.AddHours(1) });
        await desk.Window.Api!.CreateTimeEntryAsync(other, new() { Description = "For Bob", Start = start, Stop = start.AddHours(1) });

        // Reloading the account makes the new membership appear in Me before the switch.
        await desk.Window.ReloadAccountAsync();
        await desk.Window.SwitchWorkspaceAsync(desk.Window.Me!.Workspaces.Single(w => w.Id == other));
        // After the switch, only the entry written into that workspace is listed. The entry in the
        // window's own workspace no longer shows.
        Assert.Equal(["For Bob"], desk.Window.Entries.Select(e => e.Description));

        var phone = Client();
        await phone.LoginAsync(new() { Email = "ann@example.com", Password = "secret123", DeviceName = "Phone" });
        await phone.CreateTimeEntryAsync(other, new() { Description = "From the phone", Start = start.AddHours(1), Stop = start.AddHours(2) });
        // The entry comes from a separate client and must appear in the window through sync,
        // without any reload.
        await Desk.Until(() => desk.Window.Entries.Any(e => e.Description == "From the phone"));

        // Bob's plan ends: the workspace opens again at the next start, read-only.
        await bob.PostAsync($"/stand-in/organizations/{bobs.Organizations.Single().Id}/read-only");
        await desk.RestartAsync();
        await Desk.Until(() => desk.Find<Border>("ReadOnlyBanner") is not null);
        // After the restart, the window reopens in the workspace it last switched to, and the
        // banner marks it read-only.
        Assert.Equal(other, desk.Window.WorkspaceId);
    }
}
