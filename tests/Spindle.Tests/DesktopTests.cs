/*
 * Drives the signed-in window's desktop features (reminders, the pomodoro, time away, the tray
 * flyout and quick entry) at times the tests choose. The desktop service's own ticks are stopped,
 * and each test calls TickAsync with an exact time, so schedule and timer rules are checked at
 * known points. Toasts is a static registry read across windows: the tests close any toast that a
 * test left open, and they find toast buttons by their text. Clicks raise the Button click event
 * directly.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Spindle.Core;
using Spindle.Windows.Desktop;
using Spindle.Windows.Views;

namespace Spindle.Tests;

public sealed class DesktopTests
{
    /// <summary>The program signed in, its own desktop ticks stopped so the test chooses the times, and the
    /// agents' logs left out.</summary>
    private static async Task<Desk> DeskAsync()
    {
        var desk = await Desk.SignedInAsync();
        // With the timer stopped, only the TickAsync calls in the tests advance reminders,
        // pomodoro and idle checks.
        desk.Window.Desktop.Stop();
        // A mask of 0b1111111 sets all seven day bits, so the reminder schedule applies whatever
        // weekday the test runs on.
        desk.Window.SavePreferences(desk.Window.Preferences with { AgentLogsEnabled = false, ReminderDayMask = 0b1111111 });
        return desk;
    }

    private static void Click(Avalonia.Visual within, Func<Button, bool> which)
        => within.GetVisualDescendants().OfType<Button>().First(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Click(Window toast, string label) => Click(toast, b => b.Content as string == label);

    [AvaloniaFact]
    public async Task RemindsOnlyInsideTheScheduleAndTheReminderStartsATimer()
    {
        await using var desk = await DeskAsync();
        var today = DateTime.UtcNow.Date;
        // Toasts is static, so a reminder left by an earlier test is closed before checking that
        // none appears.
        Toasts.Close(ToastKind.Reminder);
        // At 20:00 UTC no reminder is expected; at 10:00 UTC one is.
        await desk.Window.Desktop.TickAsync(new DateTimeOffset(today.AddHours(20), TimeSpan.Zero));
        Assert.False(Toasts.Shown.ContainsKey(ToastKind.Reminder));

        await desk.Window.Desktop.TickAsync(new DateTimeOffset(today.AddHours(10), TimeSpan.Zero));
        Click(Toasts.Shown[ToastKind.Reminder], "Start timer");
        await Desk.Until(() => desk.Window.Running is not null);
        Assert.False(Toasts.Shown.ContainsKey(ToastKind.Reminder));
    }

    [AvaloniaFact]
    public async Task PomodoroStopsAfterTheFocusThenTheBreakContinues()
    {
        await using var desk = await DeskAsync();
        var window = desk.Window;
        // Reminders and manual entry are turned off so that only pomodoro toasts appear.
        window.SavePreferences(window.Preferences with { RemindToTrack = false, ManualEntry = false });
        await window.NavigateSafelyAsync(Spindle.Windows.Views.Shell.Section.Timer);
        await window.Api!.UpdatePreferencesAsync(new PreferencesRequest
        {
            WeekStart = 1, DateFormat = "d MMM yyyy", TimeFormat = "24h", DurationFormat = "hms",
            PomodoroEnabled = true, PomodoroMinutes = 25, PomodoroBreakMinutes = 5, PomodoroAutoStop = true,
        });
        // The pomodoro settings are saved on the server, so the window must reload the account
        // before starting the timer.
        await window.ReloadAccountAsync();
        await window.StartAsync(new CreateTimeEntryRequest { Description = "Focus" });
        var start = window.Running!.Start;

        await window.Desktop.TickAsync(start.AddMinutes(25.5));
        Assert.Null(window.Running);
        // A tick at 25.5 minutes stops the entry at exactly 25 minutes, the end of the focus. The
        // break ends 5 minutes after the tick, at 30.5.
        Assert.Equal(start.AddMinutes(25), window.Entries.Single().Stop);
        Assert.Equal(start.AddMinutes(30.5), window.BreakEnds);
        Assert.True(Toasts.Shown.ContainsKey(ToastKind.FocusDone));
        Assert.Contains(window.GetVisualDescendants().OfType<PomodoroChip>(), chip => chip.IsVisible);

        await window.Desktop.TickAsync(start.AddMinutes(30.5));
        Click(Toasts.Shown[ToastKind.BreakOver], "Continue");
        await Desk.Until(() => window.Running is { Description: "Focus" });
        // The focus toast is still open and static, so it is closed so as not to leak into other
        // tests.
        Toasts.Close(ToastKind.FocusDone);
    }

    [AvaloniaFact]
    public async Task TimeAwayIsKeptOrDiscardedAsAnswered()
    {
        await using var desk = await DeskAsync();
        var window = desk.Window;
        var away = TimeSpan.Zero;
        // A separate DesktopService whose idle time is read from the local away, so the test sets
        // the time away itself.
        var desktop = new DesktopService(window, () => away);
        var start = DateTimeOffset.UtcNow.AddHours(-1);
        await window.StartAsync(new CreateTimeEntryRequest { Description = "Deep work", Start = start });

        async Task ComeBackAsync(DateTimeOffset at, string answer)
        {
            away = TimeSpan.FromMinutes(10);
            // The first tick sees 10 minutes away. The next one, with away back at zero, asks
            // whether to keep that time.
            await desktop.TickAsync(at);
            away = TimeSpan.Zero;
            // The asking tick is not awaited yet, because it only finishes once an answer button
            // is clicked.
            var asking = desktop.TickAsync(at.AddMinutes(1));
            await Desk.Until(() => desk.Find<Button>(answer) is not null);
            desk.Find<Button>(answer)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await asking;
        }

        await ComeBackAsync(start.AddMinutes(20), "KeepAway");
        Assert.Null(window.Running!.Stop);
        await ComeBackAsync(start.AddMinutes(40), "DiscardAway");
        Assert.Null(window.Running);
        // Discarding at minute 40 after 10 minutes away stops the entry at 40 − 10 = 30 minutes.
        Assert.Equal(start.AddMinutes(30), window.Entries.Single().Stop);
    }

    [AvaloniaFact]
    public async Task TrayFlyoutStartsAndStopsAndQuickEntryContinues()
    {
        await using var desk = await DeskAsync();
        var window = desk.Window;
        QuickSheet? sheet = null;
        // The flyout gets callbacks for quick entry and quit; the quick entry one keeps the sheet
        // it opens so the test can reach it.
        var tray = new TrayFlyout(window, () => (sheet = new QuickSheet(window)).Show(), window.Quit);
        tray.Toggle();
        tray.GetVisualDescendants().OfType<TextBox>().Single(b => b.Name == "TrayDescription").Text = "Answer emails";
        Click(tray, b => b.Name == "TrayStart");
        await Desk.Until(() => window.Running is { Description: "Answer emails" });
        Click(tray, b => b.Name == "TrayStop");
        await Desk.Until(() => window.Running is null);

        Click(tray, b => b.Name == "TrayQuickEntry");
        sheet!.GetVisualDescendants().OfType<TextBox>().Single().Text = "answer";
        // Each quick entry row button is named "Quick" plus the entry id. Clicking it continues
        // that entry as a new running one, which makes two entries.
        Click(sheet, b => b.Name == "Quick" + window.Entries.Single().Id);
        await Desk.Until(() => window.Running is { Description: "Answer emails" } && window.Entries.Count == 2);
        tray.Close();
    }

    [AvaloniaFact]
    public async Task QuickEntryReadsTheProjectAndTheStartTyped()
    {
        await using var desk = await DeskAsync();
        var window = desk.Window;
        var acme = await window.CreateProjectAsync("Acme");
        var start = DateTimeOffset.UtcNow.Date.AddHours(9).AddMinutes(40);
        // "since 9:40" means the latest 9:40 that has passed, so before 9:40 UTC the expected
        // start is yesterday's.
        if (start > DateTimeOffset.UtcNow) start = start.AddDays(-1);

        await QuickSheet.Rows(window, "Review PR @Acme since 9:40").First().Run();
        Assert.Equal(("Review PR", acme.Id, start), (window.Running!.Description, window.Running.ProjectId, window.Running.Start));

        await QuickSheet.Rows(window, "Call @Nobody").First().Run();
        // An unknown project after "@" is not matched and stays in the description as typed.
        Assert.Equal(("Call @Nobody", null), (window.Running!.Description, window.Running.ProjectId));
    }
}
