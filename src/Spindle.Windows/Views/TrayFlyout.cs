/*
 * Builds the tray flyout's whole content tree anew from the owner window's state on each Render.
 * It shows one of three things: a sign-in prompt, a running-timer card with at most one split or
 * drift offer, or a start row. Below that come a review tip, recent entries and quick actions.
 * Between renders a one-second DispatcherTimer rewrites only the clock text. The owner's
 * TimerChanged event forces a full render only when the running state no longer matches whether a
 * clock exists. Every button acts through owner methods and then calls Render again, so the flyout
 * itself keeps no tracking state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// The open-time status surface beside the tray clock. Everything it shows or
/// does goes through the same window object as the main window, so the two can
/// never disagree. It closes when it loses focus — the way a tray flyout is
/// meant to work.
public sealed class TrayFlyout : Window
{
    private readonly MainWindow owner;
    private readonly Action quickEntry;
    private readonly Action quit;
    private readonly ContentControl body = new();
    /// <summary>
    /// Runs only while the flyout is shown: Toggle starts it and this class's Hide stops it.
    /// </summary>
    private readonly DispatcherTimer ticking = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set only by RunningCard and cleared at the top of Render, so non-null means a running-timer
    /// card is currently on screen.
    /// </summary>
    private TextBlock? clock;

    public TrayFlyout(MainWindow owner, Action quickEntry, Action quit)
    {
        this.owner = owner;
        this.quickEntry = quickEntry;
        this.quit = quit;

        // The fixed width is reused by Place to compute the horizontal offset; height follows the
        // content.
        Width = 340;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        Title = "Spindle";
        Ui.Res(this, BackgroundProperty, "FlyoutBackgroundBrush");
        Content = Ui.Res(new Border { Child = body, BorderThickness = new Thickness(1), Padding = new Thickness(14) }, Border.BorderBrushProperty, "FlyoutStrokeBrush");

        // Inside this class, Hide resolves to the `new` Hide below, so losing focus or pressing
        // Escape also stops the ticking.
        Deactivated += (_, _) => Hide();
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Hide();
            e.Handled = true;
        };
        ticking.Tick += (_, _) =>
        {
            // Only the text changes; elapsed time is recomputed from the running entry against the
            // current UTC time on each tick.
            if (clock != null && owner.Running is { } running)
                clock.Text = Durations.Clock(EntryParts.Seconds(running, DateTimeOffset.UtcNow));
        };
        Opened += (_, _) => Place();
        // A timer started elsewhere while the start row shows gives Running non-null and clock
        // null, so the mismatch triggers a render. Changes that keep the same running state do not
        // re-render here.
        owner.TimerChanged += () =>
        {
            if (IsVisible && (owner.Running == null) != (clock == null)) Render();
        };
    }

    public void Toggle()
    {
        // Acts as open/close for the tray icon. Opening renders before Show so the first layout
        // already has content.
        if (IsVisible) { Hide(); return; }
        Render();
        Show();
        // Called here and again on Opened, because the vertical offset depends on Bounds.Height,
        // which reflects the measured content.
        Place();
        Activate();
        ticking.Start();
    }

    /// <summary>
    /// Hides Window.Hide rather than overriding it, so a call made through a Window-typed reference
    /// skips this method and leaves the timer ticking.
    /// </summary>
    public new void Hide()
    {
        ticking.Stop();
        base.Hide();
    }

    private void Place()
    {
        // Without a primary screen the position is left unchanged.
        if (Screens.Primary is not { } screen) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // Position is in physical pixels while Width and Bounds are in device-independent units,
        // hence the scaling with a 12-unit margin. For example, right edge 1920 at scale 1.5 gives
        // 1920 - (340+12)*1.5 = 1392.
        Position = new PixelPoint(
            area.Right - (int)((Width + 12) * scale),
            area.Bottom - (int)((Bounds.Height + 12) * scale));
    }

    public void Render()
    {
        // Reset so that, if no running card is built this time, the tick handler does nothing and
        // TimerChanged sees no clock.
        clock = null;
        var root = Ui.Stack(12);

        if (owner.Me == null)
        {
            root.Children.Add(Ui.Wrapped("Sign in to start tracking your time.", "secondary"));
        }
        else if (owner.Running is { } running)
        {
            root.Children.Add(RunningCard(running));
            // A split suggestion takes precedence; a drift card appears only when there is no
            // suggestion, so at most one offer card shows.
            if (owner.Splits.Suggestion(running) is { } suggestion)
                root.Children.Add(OfferCard(running, suggestion));
            else if (owner.Splits.Drift(running) is { } drift)
                root.Children.Add(DriftCard(drift));
        }
        else
        {
            root.Children.Add(StartRow());
        }

        // The tip appears only for a signed-in user with agent logs enabled and at least one item
        // to review today.
        if (owner.Me != null && owner.AgentLogsEnabled
            && owner.Desktop.Review(owner.Time.Today()) is { Count: > 0 } review)
        {
            // Split suggestions and agent logs that were never reviewed, right
            // at the place users already look, so none of them sit unnoticed.
            var today = owner.Time.Today();
            root.Children.Add(Ui.Named(Ui.Tip(
                Row(Ui.Columns("Auto,*,Auto", 10,
                    Ui.Centered(Ui.Icon("IconSparkle", "brand")),
                    Ui.Centered(Ui.Text($"Today: {review.Count} to review", "strong")),
                    Ui.Centered(Ui.Icon("IconChevronRight", "secondary", "small"))),
                    async () =>
                    {
                        // Close the flyout before surfacing the manager window.
                        Hide();
                        await owner.OpenReviewAsync(ReviewScope.Day(today));
                    }),
                "Splits and agent time nobody tracked today, in one place"), "TrayReview"));
        }

        if (owner.Me != null) root.Children.Add(Recent());

        root.Children.Add(Ui.Divider());

        var search = Ui.Tip(Row(Ui.Columns("Auto,*,Auto", 10,
            Ui.Centered(Ui.Icon("IconSearch")),
            Ui.Centered(Ui.Text("Quick entry…")),
            owner.Preferences.QuickEntryShortcut == null ? null
                : Ui.Centered(Ui.Text(owner.Preferences.QuickEntryShortcut, "caption", "secondary"))),
            () => { Hide(); quickEntry(); }),
            "Type what you work on from any app");
        Ui.Named(search, "TrayQuickEntry");
        var open = Ui.Named(Ui.Button(Ui.Labeled("IconWindow", "Open Spindle"), () =>
            { Hide(); owner.Show(); owner.WindowState = WindowState.Normal; owner.Activate(); }, "subtle"), "TrayOpen");
        var leave = Ui.Named(Ui.Button(Ui.Labeled("IconPower", "Quit"), () => { Hide(); quit(); }, "subtle"), "TrayQuit");
        root.Children.Add(search);
        root.Children.Add(Ui.Columns("*,Auto", 8, open, leave));
        open.HorizontalAlignment = HorizontalAlignment.Left;

        body.Content = root;
    }

    private Control RunningCard(TimeEntryResponse running)
    {
        var catalog = owner.Catalog;
        // An empty description is shown as a placeholder in the secondary style.
        var description = Ui.Wrapped(running.Description.Length == 0 ? "No description" : running.Description,
            "bodyLarge", running.Description.Length == 0 ? "secondary" : "");
        description.MaxLines = 2;
        // Split entries show their parts label; otherwise the project and task, or a none label.
        Control detail = EntryParts.IsSplit(running)
            ? SplitViews.Label(catalog, EntryParts.Parts(running))
            : SplitViews.ProjectOrNone(catalog, running.ProjectId, running.TaskId, false);

        // Assigning the field here is what lets the tick handler update this text every second.
        clock = Ui.Named(Ui.Text(Durations.Clock(EntryParts.Seconds(running, DateTimeOffset.UtcNow)), "mono"), "TrayClock");
        clock.FontSize = 22;
        clock.FontWeight = FontWeight.SemiBold;
        var stop = Ui.Named(Ui.Spoken(Ui.Tip(Ui.Button(Ui.Icon("IconStopFilled"), async () =>
        {
            await owner.StopAsync();
            // Re-rendering after stopping replaces this card with the start row.
            Render();
        }, owner.Notify, "stop"), "Stop timer"), "Stop timer"), "TrayStop");
        stop.Width = 38;
        stop.Height = 38;
        stop.CornerRadius = new CornerRadius(19);

        return Ui.Card(Ui.Stack(8, description, detail,
            Ui.Columns("*,Auto", 8, Ui.Centered(clock), stop)));
    }

    private Control OfferCard(TimeEntryResponse running, SplitSuggestion suggestion)
    {
        var offer = new SplitOffer(running, suggestion);
        var keep = Ui.Tip(Ui.Button("Keep as is", async () => { await owner.Desktop.KeepAsync(offer); Render(); }, owner.Notify),
            "Leave the timer on one project and stop suggesting a split for it");
        // With exactly two stretches, the label names the start of the second one, converted from
        // Unix milliseconds. Otherwise the label comes from the Splits title.
        var accept = Ui.Button(suggestion.Stretches is [_, var second]
            ? "Switch at " + owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(second.Start))
            : owner.Splits.Title(suggestion),
            async () => { await owner.Desktop.TakeAsync(offer); Render(); }, owner.Notify, "primary");
        return Ui.Card(Ui.Stack(8,
            Ui.Row(6, Ui.Centered(Ui.Icon("IconSparkle", "brand")), Ui.Text("Agents worked on more than one project", "strong")),
            Ui.Wrapped(owner.Splits.Summary(suggestion, running), "secondary"),
            Ui.Row(8, keep, accept)));
    }

    private Control DriftCard(DriftOffer offer)
    {
        var headline = owner.Splits.Headline(offer.Drift);
        var dismiss = Ui.Tip(Ui.Button("Not now", async () => { await owner.Desktop.NotNowAsync(offer); Render(); }, owner.Notify),
            "Leave the timer as it is; nothing more is offered until its split changes");
        var accept = Ui.Named(Ui.Button(owner.Splits.Title(offer.Drift), async () =>
        {
            await owner.Desktop.TakeAsync(offer);
            Render();
        }, owner.Notify, "primary"), "TrayTakeDrift");
        return Ui.Card(Ui.Stack(8,
            Ui.Row(6, Ui.Centered(Ui.Icon("IconSparkle", "brand")), Ui.Text(headline, "strong")),
            Ui.Wrapped(owner.Splits.Question(offer), "secondary"),
            Ui.Row(8, dismiss, accept)));
    }

    private Control StartRow()
    {
        var description = new TextBox { PlaceholderText = "What are you working on?" };
        Ui.Named(description, "TrayDescription");
        // Shared by the Enter key and the start button. The text is trimmed and is cleared only
        // after StartAsync completes without throwing.
        async Task Begin()
        {
            await owner.StartAsync(new CreateTimeEntryRequest { Description = (description.Text ?? "").Trim() });
            description.Text = "";
            Render();
        }
        description.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // The key handler catches errors itself and reports them through Notify; the button
            // path hands owner.Notify to Ui.Button instead.
            try { await Begin(); }
            catch (Exception error) { owner.Notify(error.Message); }
        };
        var start = Ui.Named(Ui.Spoken(Ui.Tip(Ui.Button(Ui.Icon("IconPlayFilled"), Begin, owner.Notify, "start"), "Start timer"), "Start timer"), "TrayStart");
        return Ui.Columns("*,Auto", 8, Ui.Centered(description), start);
    }

    private Control Recent()
    {
        // Excludes the running entry, orders newest first, and keeps only the newest entry for
        // each combination of description, project, task, tags and share split, up to 5. Two
        // stopped "Review" entries on the same project with the same tags collapse to the newer
        // one. Tag order matters because tags are joined in their listed order.
        var recent = owner.Entries.Where(e => e.IsRunning() == false).OrderByDescending(e => e.Start)
            .DistinctBy(e => (e.Description, e.ProjectId, e.TaskId, string.Join(',', e.TagIds), string.Join(',', e.Shares.Select(s => $"{s.ProjectId}{s.Percent}"))))
            .Take(5).ToArray();
        var column = Ui.Stack(0, Ui.Margin(Ui.Text("Recent", "sectionHeader"), 4, 0, 0, 4));
        if (recent.Length == 0)
            column.Children.Add(Ui.Margin(Ui.Text("Nothing tracked yet.", "secondary"), 4, 0, 0, 0));
        foreach (var entry in recent)
        {
            var catalog = owner.Catalog;
            Control detail = EntryParts.IsSplit(entry)
                ? SplitViews.Label(catalog, EntryParts.Parts(entry))
                : SplitViews.ProjectOrNone(catalog, entry.ProjectId, entry.TaskId, false);
            var stack = Ui.Stack(1,
                Ui.Text(entry.Description.Length == 0 ? "No description" : entry.Description,
                    entry.Description.Length == 0 ? "secondary" : ""),
                detail);
            column.Children.Add(Ui.Tip(Row(Ui.Columns("Auto,*", 10, Ui.Centered(Ui.Icon("IconPlayFilled", "brand", "small")), stack),
                async () => { await owner.ContinueAsync(entry); Render(); }), "Continue"));
        }
        return column;
    }

    /// <summary>
    /// Wraps a row-style button so any failure from the action is reported through Notify, with a
    /// fixed fallback text when the exception message is empty.
    /// </summary>
    private Button Row(Control content, Func<Task> action)
    {
        var button = new Button { Content = content, Padding = new Thickness(6, 6) };
        Ui.Classed(button, "row");
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception e) { owner.Notify(e.Message.Length > 0 ? e.Message : "Couldn't start the timer."); }
        };
        return button;
    }

    /// <summary>
    /// Adapts a synchronous action; it is invoked inside the async overload's try, so its
    /// exceptions are reported the same way.
    /// </summary>
    private Button Row(Control content, Action action) => Row(content, () => { action(); return Task.CompletedTask; });
}
