/*
 * Shows small borderless, topmost popup windows stacked in the lower-right corner of the primary
 * screen, with at most one window per kind. A static dictionary tracks the open windows by kind.
 * Show first closes any toast of the same kind, then builds a window with a header, a title and
 * body, optional action buttons and an optional click handler. The dismiss button, the action
 * buttons, the click handler and the hide timer all go through Close, which removes the entry
 * before it closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Spindle.Core;

namespace Spindle.Windows.Views;

public static class Toasts
{
    private static readonly Dictionary<ToastKind, Window> shown = [];

    public static IReadOnlyDictionary<ToastKind, Window> Shown => shown;

    public static void Show(ToastKind kind, string title, string body, IReadOnlyList<(string Label, Func<Task> Action)> actions, Func<Task>? onClick = null)
    {
        // Entries whose window fails CheckAccess are dropped without being closed, so they no
        // longer count when stacking or block a new toast.
        foreach (ToastKind k in shown.Where(s => !s.Value.CheckAccess()).Select(s => s.Key).ToArray()) shown.Remove(k);
        Close(kind);
        Window window = new()
        {
            Title = title, Width = 364, SizeToContent = SizeToContent.Height, CanResize = false, ShowInTaskbar = false,
            Topmost = true, ShowActivated = false, WindowDecorations = WindowDecorations.None,
        };
        window.Res(TemplatedControl.BackgroundProperty, "FlyoutBackgroundBrush");

        Button dismiss = Ui.IconButton("IconDismiss16", "Dismiss", () => Close(kind), "small");
        Grid header = Ui.Columns("Auto,*,Auto", 8,
            Ui.Centered(Ui.LogoMark(16)), Ui.Centered(Ui.Text("Spindle", ["caption", "secondary"])), dismiss);
        StackPanel content = Ui.Stack(4, Ui.Text(title, ["strong"]), Ui.Wrapped(body, ["secondary"]));
        Grid actionRow = new() { ColumnSpacing = 8 };
        for (int i = 0; i < actions.Count; i++)
        {
            (string label, Func<Task> action) = actions[i];
            actionRow.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // The first action gets the primary style. Each button closes the toast before it
            // awaits its action.
            Button button = Ui.Button(label, async () => { Close(kind); await action(); }, Ui.Failed, i == 0 ? "primary" : "");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            actionRow.Children.Add(Ui.Column(button, i));
        }
        StackPanel layout = Ui.Stack(12, header, content, actions.Count > 0 ? actionRow : null);
        layout.Margin = new Thickness(16, 12, 16, 16);
        window.Content = new Border { Child = layout, BorderThickness = new Thickness(1) }.Res(Border.BorderBrushProperty, "FlyoutStrokeBrush");

        if (onClick is not null)
        {
            content.Cursor = new Cursor(StandardCursorType.Hand);
            content.PointerReleased += async (_, _) => { Close(kind); try { await onClick(); } catch (Exception error) { Ui.Failed(error.Message); } };
        }
        // The timer keeps firing while the pointer is over the window, so hovering delays hiding
        // until a tick finds the pointer gone.
        DispatcherTimer hiding = new() { Interval = TimeSpan.FromSeconds(kind == ToastKind.QuickEntry ? 6 : 10) };
        hiding.Tick += (_, _) => { if (window.IsPointerOver) return; hiding.Stop(); Close(kind); };
        window.Opened += (_, _) =>
        {
            Screen? screen = window.Screens.Primary;
            if (screen is not null)
            {
                PixelRect area = screen.WorkingArea;
                double scale = screen.Scaling;
                int height = (int)(window.Bounds.Height * scale);
                // The 376 is the 364 width plus a 12 margin. At scale 1.5 with a height of 150 px
                // and one other toast open, x = right − 564 and y = bottom − 150 − 18 − 162 =
                // bottom − 330.
                window.Position = new PixelPoint(area.Right - (int)(376 * scale),
                    area.Bottom - height - (int)(12 * scale) - shown.Count(s => s.Value != window) * (height + (int)(8 * scale)));
            }
            hiding.Start();
        };
        window.Closed += (_, _) => hiding.Stop();
        shown[kind] = window;
        window.Show();
    }

    public static void Close(ToastKind kind)
    {
        // A repeated Close is a no-op. A window that fails CheckAccess is removed but left open.
        if (!shown.Remove(kind, out Window? window)) return;
        if (window.CheckAccess()) window.Close();
    }
}

/// <summary>What a toast is about; one of each kind is shown at a time.</summary>
public enum ToastKind { Reminder, FocusDone, BreakOver, SplitOffer, SplitSaved, SwitchOffer, DayReview, QuickEntry }
