/*
 * Provides two overlay controls for the shell: a bottom toast that hides itself on a timer, and a
 * modal dialog panel whose ShowAsync returns whatever value is later passed to Close. Dialogs
 * opened through ShowAsync run one at a time behind a semaphore, so a second caller waits until
 * the first dialog closes. ShowOverAsync instead swaps a new dialog into the same frame while one
 * is open and restores the earlier content and width when it finishes. ConfirmAsync builds a
 * two-button dialog on ShowAsync and turns its result into a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Platform;

namespace Spindle.Windows.Views.Shell;

public sealed class NoticeHost : Border
{
    private readonly DispatcherTimer hiding = new();
    private readonly TextBlock text = Ui.Named(Ui.Wrapped(""), "NoticeText");
    private readonly Avalonia.Controls.ContentControl icon = new();
    private readonly Avalonia.Controls.ContentControl action = new();

    public NoticeHost()
    {
        Classes.Add("toast");
        MaxWidth = 520;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(20, 0, 20, 20);
        IsVisible = false;
        text.VerticalAlignment = VerticalAlignment.Center;
        var close = Ui.IconButton("IconDismiss16", "Dismiss", Hide, "small");
        action.VerticalAlignment = VerticalAlignment.Center;
        Child = Ui.Columns("Auto,*,Auto,Auto", 10, icon, text, action, close);
        hiding.Tick += (_, _) => Hide();
    }

    public string? Current => IsVisible ? text.Text : null;

    public NoticeKind Kind { get; private set; }

    /// <summary>
    /// Reads the label back from the button that Show placed in the action slot, and gives null
    /// while the notice is hidden.
    /// </summary>
    public string? Action => IsVisible ? (action.Content as Button)?.Content as string : null;

    public void Show(string message, NoticeKind kind, (string Label, Func<Task> Run)? button = null)
    {
        Kind = kind;
        // Clicking the action hides the notice before running the callback; the error callback
        // shows its message as a new error notice.
        action.Content = button is null ? null : Ui.Named(Ui.Button(button.Value.Label, () =>
        {
            Hide();
            return button.Value.Run();
        }, error => Show(error, NoticeKind.Error), "link"), "NoticeAction");
        text.Text = message;
        icon.Content = kind == NoticeKind.Error
            ? Ui.Centered(Ui.Icon("IconWarningFilled", "critical"))
            : Ui.Centered(Ui.Icon("IconCheckmarkCircleFilled", "brand"));
        IsVisible = true;
        hiding.Stop();
        // Stopping before resetting the interval restarts the countdown, so a new message replaces
        // the old one with a full delay: 8 seconds with a button, otherwise 6 for errors and 3 for
        // other kinds.
        hiding.Interval = TimeSpan.FromSeconds(button is not null ? 8 : kind == NoticeKind.Error ? 6 : 3);
        hiding.Start();
    }

    public void Hide()
    {
        hiding.Stop();
        IsVisible = false;
    }
}

public sealed class DialogHost : Panel
{
    private readonly Border scrim = Ui.Res(new Border(), Border.BackgroundProperty, "ScrimBrush");
    private readonly Border frame = Ui.Named(Ui.Classed(new Border
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(24),
        ClipToBounds = true,
    }, "flyout"), "Dialog");
    /// <summary>
    /// Holds the completion source of the topmost open dialog, which Close completes.
    /// </summary>
    private TaskCompletionSource<object?>? waiting;
    private readonly SemaphoreSlim gate = new(1, 1);

    public DialogHost()
    {
        IsVisible = false;
        Children.Add(scrim);
        Children.Add(frame);
        Ui.Res(frame, Border.BackgroundProperty, "SolidCardBackgroundBrush");
    }

    public Control? Content => frame.Child;

    public async Task<object?> ShowAsync(Control content, double width)
    {
        // Callers queue here, so only one ShowAsync dialog is open at a time.
        await gate.WaitAsync();
        try
        {
            waiting = new();
            frame.Width = width;
            frame.Child = content;
            IsVisible = true;
            return await waiting.Task;
        }
        finally
        {
            // Runs however the wait ends, emptying and hiding the host before letting the next
            // queued dialog in.
            frame.Child = null;
            IsVisible = false;
            waiting = null;
            gate.Release();
        }
    }

    public async Task<object?> ShowOverAsync(Control content, double width)
    {
        // With no dialog open, this falls back to ShowAsync and waits on the gate like any other
        // caller.
        var under = waiting;
        if (under is null || frame.Child is not { } below)
            return await ShowAsync(content, width);
        var belowWidth = frame.Width;
        // Replacing waiting makes Close complete this layered dialog and leaves the one below
        // pending.
        var layered = waiting = new();
        frame.Width = width;
        frame.Child = content;
        try { return await layered.Task; }
        finally
        {
            // Puts back the earlier content, width and completion source, so Close again targets
            // the dialog underneath.
            frame.Width = belowWidth;
            frame.Child = below;
            waiting = under;
        }
    }

    /// <summary>
    /// TrySetResult makes repeated closes harmless; without an open dialog nothing happens.
    /// </summary>
    public void Close(object? result = null) => waiting?.TrySetResult(result);

    public async Task<bool> ConfirmAsync(string title, string message, string confirm = "Confirm",
        bool destructive = false, string cancel = "Cancel")
    {
        var ok = Ui.Named(Ui.Button(confirm, () => Close(true), destructive ? "dangerFilled" : "primary"), "ConfirmButton");
        var no = Ui.Named(Ui.Button(cancel, () => Close(false)), "CancelButton");
        ok.MinWidth = 110;
        no.MinWidth = 110;
        var card = Ui.Stack(12,
            Ui.Text(title, "subtitle"),
            Ui.Wrapped(message));
        card.Margin = new Thickness(24);
        var actions = Ui.Row(8, ok, no);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = Ui.Res(new Border { Child = actions, Padding = new Thickness(24, 20) }, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
        var panel = new DockPanel
        {
            Children = { Ui.Dock(footer, Dock.Bottom), card },
        };
        // Only a result of true counts as confirmed, so Close(false) or a bare Close() both give
        // false.
        return await ShowAsync(panel, 440) is true;
    }
}
