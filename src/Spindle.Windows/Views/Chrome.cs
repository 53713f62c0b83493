/*
 * Avalonia controls used by the entry editor: a bar that splits an entry between projects, clock
 * and date fields that parse typed text, a one-of-many button group, a form field with a hint or
 * error note, a screen for accounts without a workspace, and a row type for list popups. Each
 * control keeps its own state and reports changes through constructor callbacks or events.
 * SplitBar does not apply its own drags: it passes new percent arrays to onPercents and only
 * redraws new shares when its owner calls Show with them. ClockField and DayField read text
 * through UserTime and rewrite it to the standard display when a commit succeeds.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Windows.Model;
using static Spindle.Windows.Views.Ui;

namespace Spindle.Windows.Views;

/// Dragged to move boundaries between the projects of the entry being edited.
public sealed class SplitBar : Control
{
    /// <summary>
    /// Snap size in percent for drags made without Alt.
    /// </summary>
    private const int Step = 5;
    private readonly Catalog catalog;
    private readonly Action<int[]> onPercents;
    /// <summary>
    /// Index of the divider being dragged, where divider i lies between parts i and i+1; null when
    /// no drag is active.
    /// </summary>
    private int? dragging;
    private IReadOnlyList<SplitPart> parts = Array.Empty<SplitPart>();

    public SplitBar(Catalog catalog, Action<int[]> onPercents)
    {
        this.catalog = catalog;
        this.onPercents = onPercents;
        Height = 40;
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
        ClipToBounds = false;
    }

    /// <summary>
    /// Drags only report through onPercents, so the bar shows a moved divider only once the owner
    /// calls this with the updated parts.
    /// </summary>
    public void Show(IReadOnlyList<SplitPart> next)
    {
        parts = next;
        InvalidateVisual();
    }

    private int[] Percents => parts.Select(p => p.Percent).ToArray();

    /// Cumulative right edge of each part but the last, in percent.
    private int[] Dividers()
    {
        var percents = Percents;
        // Running sums of the percents without the last part, e.g. [30, 50, 20] gives [30, 80];
        // one part or none gives an empty array.
        return Enumerable.Range(0, Math.Max(0, percents.Length - 1))
            .Select(i => percents.Take(i + 1).Sum())
            .ToArray();
    }

    private int Nearest(double position)
    {
        var bounds = Dividers();
        // Picks the divider closest to the position, with ties going to the lower index. With
        // dividers [30, 80] and position 60 the distances are 30 and 20, so the result is 1; with
        // no dividers it returns 0.
        return bounds.Length == 0 ? 0 : Enumerable.Range(0, bounds.Length).MinBy(i => Math.Abs(bounds[i] - position));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // With fewer than two parts there is no divider, so a press starts no drag.
        if (parts.Count < 2)
        {
            return;
        }
        var x = e.GetPosition(this).X;
        // Pointer x as a percent of the bar's width, the same unit the dividers use.
        var percent = x / Bounds.Width * 100;
        dragging = Nearest(percent);
        // A double-click splits the two neighbours of the nearest divider evenly. For [30, 50, 20]
        // at divider 0: pair is 80, left edge is 30 - 30 = 0, and the target is 0 + 40 = 40; an
        // odd pair such as 81 rounds up to 41. Snap 1 keeps that exact value, and clearing
        // dragging without capture ends the gesture.
        if (e.ClickCount == 2)
        {
            var value = Percents;
            var boundary = dragging.Value;
            var bounds = Dividers();
            var pair = value[boundary] + value[boundary + 1];
            var left = bounds[boundary] - value[boundary];
            onPercents(SplitShares.MoveBoundary(value, boundary, left + (pair + 1) / 2, 1));
            dragging = null;
            return;
        }
        // Capture keeps move events arriving when the pointer leaves the bar, and the pressed
        // position applies at once.
        e.Pointer.Capture(this);
        Move(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (dragging is not null)
        {
            Move(e);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Clearing the drag and redrawing removes the value tag above the divider.
        dragging = null;
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    /// Alt snaps to whole percentages, otherwise to steps of Step.
    private void Move(PointerEventArgs e)
    {
        if (dragging is not { } boundary)
        {
            return;
        }
        var x = e.GetPosition(this).X;
        var percent = x / Bounds.Width * 100;
        // With Alt the boundary can land on any whole percent; otherwise it snaps to multiples of
        // Step.
        var snap = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? 1 : Step;
        onPercents(SplitShares.MoveBoundary(Percents, boundary, percent, snap));
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // Nothing is drawn at zero width or with no parts.
        if (width <= 0 || parts.Count == 0)
        {
            return;
        }
        // Theme brushes, with fixed fallbacks when a resource is missing.
        var host = this.FindResource(ActualThemeVariant, "SolidCardBackgroundBrush") as IBrush ?? Brushes.White;
        var ink = this.FindResource(ActualThemeVariant, "TextPrimaryBrush") as IBrush ?? Brushes.Black;
        var faint = this.FindResource(ActualThemeVariant, "TextTertiaryBrush") as IBrush ?? Brushes.Gray;
        // Parts are filled inside a clip with rounded corners; the dividers after it are drawn
        // outside the clip.
        using (context.PushClip(new RoundedRect(new Rect(0, 0, width, height), 6)))
        {
            var left = 0.0;
            foreach (var part in parts)
            {
                // Parts are laid left to right, each taking its percent of the width.
                var w = width * part.Percent / 100;
                var color = Ui.ProjectColor(catalog.ColorOf(part));
                // A 20% tint of the project colour fills the part; parts without a colour get a
                // gray tint and a stripe in the tertiary text brush.
                var fill = new SolidColorBrush(color ?? Colors.Gray, 0.2);
                IBrush bar = color is { } c ? new SolidColorBrush(c, 1) : faint;
                context.FillRectangle(fill, new Rect(left, 0, w, height));
                context.FillRectangle(bar, new Rect(left, height - 3, w, 3));
                // At 18% or more the label shows project name and percent, from 8% to 17% only the
                // percent, and below 8% nothing.
                var label = part.Percent >= 18 ? $"{catalog.Project(part.ProjectId)?.Name ?? "No project"}  {part.Percent}%"
                    : part.Percent >= 8 ? $"{part.Percent}%" : "";
                if (label.Length > 0)
                {
                    // MaxTextWidth of w - 18 matches the 9 px inset on each side, never below 1,
                    // and longer text is cut with an ellipsis.
                    var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Medium),
                        12, ink) { MaxTextWidth = Math.Max(1, w - 18), Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
                    context.DrawText(text, new Point(left + 9, (height - text.Height) / 2));
                }
                left += w;
            }
        }
        foreach (var (divider, index) in Dividers().Select((x, i) => (x, i)))
        {
            var x = width * divider / 100;
            context.FillRectangle(host, new Rect(x - 1, 0, 2, height));
            // A 7 by 24 grip centred on the divider, outlined in the card brush.
            var grip = new RoundedRect(new Rect(x - 3.5, height / 2 - 12, 7, 24), 3.5);
            context.DrawRectangle(ink, new Pen(host, 2), grip);
            // While dragging, a tag above the bar (negative y, visible because ClipToBounds is
            // false) shows the percents on both sides of the divider.
            if (dragging == index)
            {
                var percents = Percents;
                var text = new FormattedText($"{percents[index]} · {percents[index + 1]}", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Medium), 12, host);
                var tag = new Rect(x - text.Width / 2 - 6, -text.Height - 8, text.Width + 12, text.Height + 4);
                context.DrawRectangle(ink, null, new RoundedRect(tag, 5));
                context.DrawText(text, new Point(tag.X + 6, tag.Y + 2));
            }
        }
    }
}

/// Clock field. Commit rewrites the text to the entered display and
/// reports the value: null means the text does not parse (a non-empty
/// unparsable text gets a red border).
public sealed class ClockField : TextBox
{
    /// <summary>
    /// Supplies the 12- or 24-hour display and the parsing of typed text.
    /// </summary>
    private readonly UserTime time;

    /// Width 72/92 for 24/12 hour displays.
    public ClockField(UserTime time, string text = "")
    {
        this.time = time;
        Text = text;
        PlaceholderText = time.Hour12 ? "9:30 am" : "9:30";
        Width = time.Hour12 ? 92 : 72;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        Classes.Add("mono");
        // Posting runs SelectAll after the focus event has finished.
        GotFocus += (_, _) => Dispatcher.UIThread.Post(SelectAll);
        LostFocus += (_, _) => Commit();
        // Typing clears the red border until the next commit judges the text again.
        TextChanged += (_, _) => Classes.Remove("invalid");
    }

    /// Textbox styling.
    protected override Type StyleKeyOverride => typeof(TextBox);

    /// Every committed value: null = the text does not parse.
    public event Action<ClockTime?>? Committed;

    /// Enter committed the field.
    public event Action? Submitted;

    /// The current value, or null when the text does not parse.
    public ClockTime? Clock => time.ReadClockField(Text ?? "");

    /// <summary>
    /// Parsable text is rewritten to the standard display; unparsable text stays as typed. Only
    /// non-empty unparsable text gets the invalid class, so a blank field reports null without a
    /// red border. Committed fires on every call, null included.
    /// </summary>
    public void Commit()
    {
        var text = Text ?? "";
        var value = time.ReadClockField(text);
        if (value is { } clock)
        {
            Text = clock.Field(time.Hour12);
        }
        if (value is null && text.Trim().Length > 0)
        {
            Classes.Add("invalid");
        }
        else
        {
            Classes.Remove("invalid");
        }
        Committed?.Invoke(value);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Shift turns the arrow step from 1 to 15 minutes.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 15 : 1;
        switch (e.Key)
        {
            case Key.Up:
                Nudge(step);
                e.Handled = true;
                break;
            case Key.Down:
                Nudge(-step);
                e.Handled = true;
                break;
            // Committing before Submitted lets Submitted handlers read the committed value.
            case Key.Enter:
                Commit();
                Submitted?.Invoke();
                e.Handled = true;
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    /// Up/Down steps the value; an unparsable box stays as it is.
    private void Nudge(int minutes)
    {
        // Nudge changes only the text; Committed fires later, on Enter or focus loss.
        if (Clock is not { } clock)
        {
            return;
        }
        Text = clock.Adding(minutes).Field(time.Hour12);
        SelectAll();
    }
}

/// The date editor: a text field (Enter or leaving it commits the typed
/// text, Up/Down step a day) with a calendar flyout. An earliest day, when
/// set, clamps the chosen day.
public sealed class DayField : UserControl
{
    private readonly TextBox text;
    /// <summary>
    /// Last accepted day; the text box may differ from it until a commit.
    /// </summary>
    private DateOnly day;

    public DayField(DateOnly day, DateOnly? earliest = null)
    {
        Earliest = earliest;
        this.day = day;
        text = new TextBox { Width = 112 }.Classed("mono");
        text.Text = UserTime.DayField(day);
        text.LostFocus += (_, _) => CommitText();
        text.KeyDown += OnKey;
        text.GotFocus += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(text.SelectAll);
        var calendar = new Calendar { SelectionMode = CalendarSelectionMode.SingleDate };
        var pick = new Button { Content = Icon("IconCalendarLtr"), Flyout = new Flyout { Content = calendar } }
            .Classed("icon").Tip("Choose a day").Spoken("Choose a day");
        // A calendar pick goes through Set, so Earliest clamps it, and then the flyout closes.
        calendar.SelectedDatesChanged += (_, _) =>
        {
            if (calendar.SelectedDate is { } date)
            {
                Set(DateOnly.FromDateTime(date));
                pick.Flyout?.Hide();
            }
        };
        // Before the flyout opens, the calendar shows and selects the current day.
        pick.Click += (_, _) =>
        {
            calendar.DisplayDate = Day.ToDateTime(TimeOnly.MinValue);
            calendar.SelectedDate = Day.ToDateTime(TimeOnly.MinValue);
        };
        Content = Row(2, text, pick);
    }

    /// The earliest day offered; null = any day.
    public DateOnly? Earliest { get; set; }

    public DateOnly Day => day;

    public event Action<DateOnly>? Changed;

    /// <summary>
    /// Values before Earliest become Earliest: with Earliest on the 5th, Set on the 3rd gives the
    /// 5th. The text is always rewritten, but Changed fires only when the day differs from the last
    /// one.
    /// </summary>
    public void Set(DateOnly value)
    {
        var clamped = Earliest is { } earliest && value < earliest ? earliest : value;
        text.Text = UserTime.DayField(clamped);
        if (clamped != day)
        {
            day = clamped;
            Changed?.Invoke(day);
        }
    }

    private void CommitText()
    {
        // The current day is passed along with the text; text that does not parse is replaced by
        // the last accepted day.
        if (UserTime.ParseDayField(text.Text ?? "", day) is { } value)
        {
            Set(value);
        }
        else
        {
            text.Text = UserTime.DayField(day);
        }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Typed text is committed first, so Up and Down step from it: Up moves one day later,
            // Down one day earlier. Other keys pass through unhandled.
            case Key.Enter or Key.Up or Key.Down:
                CommitText();
                if (e.Key == Key.Up)
                {
                    Set(day.AddDays(1));
                }
                if (e.Key == Key.Down)
                {
                    Set(day.AddDays(-1));
                }
                e.Handled = true;
                break;
        }
    }
}

/// One mutually exclusive choice among buttons: the chosen button carries
/// the "selected" class; Select moves it.
public sealed class Segmented : Border
{
    private readonly List<Button> buttons = [];

    /// Choices labeled in a button, left to right; a tooltip repeats the
    /// label for the choices whose content is not text, and each button
    /// announces it too.
    public Segmented(IReadOnlyList<(object Content, string Tip)> choices, int selected, Action<int> onChange)
    {
        Classes.Add("segmented");
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (var i = 0; i < choices.Count; i++)
        {
            // The loop index is copied so each click handler keeps its own position.
            var position = i;
            var button = new Button { Content = choices[i].Content }
                .Classed("segment")
                .Spoken(choices[i].Tip)
                .Tip(choices[i].Content is string ? null : choices[i].Tip);
            // A click selects the button and then calls onChange; calling Select from code does
            // not call onChange.
            button.Click += (_, _) =>
            {
                Select(position);
                onChange(position);
            };
            buttons.Add(button);
            stack.Children.Add(button);
        }
        Child = stack;
        Select(selected);
    }

    public int Selected { get; private set; }

    /// <summary>
    /// The index is not range-checked: an index outside the buttons leaves none marked while
    /// Selected still stores it.
    /// </summary>
    public void Select(int index)
    {
        Selected = index;
        for (var i = 0; i < buttons.Count; i++)
        {
            if (i == index)
            {
                buttons[i].Classes.Add("selected");
            }
            else
            {
                buttons[i].Classes.Remove("selected");
            }
        }
    }
}

/// A titled form field: the label, the input, and a note that shows the
/// hint, or an error in critical style.
public sealed class FormField : StackPanel
{
    private readonly TextBlock note = Wrapped("", "caption");
    private readonly string? hint;

    public FormField(string label, Control input, string? hint = null)
    {
        Spacing = 6;
        this.hint = hint;
        Children.Add(Text(label, "medium").Named("Label"));
        Children.Add(input);
        Children.Add(note);
        // Setting Error to null shows the hint, or hides the note when there is no hint.
        Error = null;
    }

    public string? Error
    {
        // Reads back text only in critical style, so a hint shown in the note reads as null.
        get => note.Classes.Contains("critical") ? note.Text : null;
        set
        {
            // A null value falls back to the hint; the note is hidden when the resulting text is
            // empty or null.
            note.Text = value ?? hint;
            note.IsVisible = note.Text is { Length: > 0 };
            note.Classes.Remove("critical");
            note.Classes.Remove("secondary");
            // Exactly one of the two style classes stays on the note after each set.
            note.Classes.Add(value is null ? "secondary" : "critical");
        }
    }
}

/// Shown when the signed-in account has no workspace: points at the web
/// app, or signs out.
public sealed class NoWorkspaceView : UserControl
{
    public NoWorkspaceView(Action openWeb, Func<Task> signOut)
    {
        var open = Button("Open Spindle on the web", openWeb, "primary");
        var account = Button("Sign out", signOut, _ => { });
        var panel = Stack(12,
            Logo(32),
            Text("No workspace yet", "subtitle"),
            Wrapped("Your account has no workspace. Open the web app to create or join one.", "secondary"),
            Row(8, open, account));
        // The content is capped at 420 px wide and centred both ways.
        panel.MaxWidth = 420;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        Content = panel;
    }
}

/// One row in a list popup: a heading, or a choice (Pick) the picker applies.
internal sealed record PickerRow(string Id, Control Content, bool Checked = false, Func<Task>? Pick = null)
{
    /// <summary>
    /// Rows without a Pick action, such as headers, are not choices.
    /// </summary>
    public bool IsChoice => Pick is not null;

    /// A section heading row; not a choice.
    public static PickerRow Header(string id, string text) => new(id,
        Ui.Margin(Ui.Text(text, "sectionHeader"), 8, 8, 0, 2));
}
