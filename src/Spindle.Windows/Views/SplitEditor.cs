/*
 * Edits a split of one session across several project parts, each kept as a record with a
 * whole-number percent share, a billable flag and an optional description. Every edit (dragging
 * the share bar, typing a percent or duration, arrow keys, picking a project, toggling billable,
 * removing a part) replaces records in Parts with altered copies and then calls Render, which
 * clears and rebuilds all rows from Parts. Share arithmetic is left to SplitShares, and each row's
 * time comes from the seconds callback rounded to whole minutes. While the session is running,
 * durations are read-only and Tick refreshes them in place. Removing a part so that fewer than two
 * remain raises Ended instead of rebuilding.
 */
using Spindle.Core;
using Spindle.Windows.Model;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Spindle.Windows.Views;

/// <summary>
/// The split: projects sharing one session by percentage, driven by the share bar.
/// A project may have its own description, and one description may stand for them all.
/// </summary>
public sealed class SplitEditor : UserControl
{
    private readonly MainWindow owner;
    private readonly Func<double> seconds;
    private readonly bool running;

    private readonly SplitBar bar;
    private readonly StackPanel rows = new() { Spacing = 2 };
    private readonly List<TextBox> durations = [];
    private readonly Dictionary<int, TextBox> descriptions = new();
    private readonly Button add;
    private readonly Button equal;
    private readonly Button oneDescription;
    private readonly TextBlock error = Ui.Wrapped("", "critical", "caption");

    /// <summary>Error lines shown under single parts, by index.</summary>
    public Dictionary<int, string> PartErrors { get; } = new();

    public SplitEditor(MainWindow owner, IReadOnlyList<SplitPart> parts, Func<double> seconds, bool running)
    {
        this.owner = owner;
        this.seconds = seconds;
        this.running = running;
        // The spread builds a new list, so edits here replace entries in the editor's own list and
        // not in the caller's.
        Parts = [.. parts];

        // The bar reports new shares back through SetPercents, so dragging it goes through the
        // same path as typed edits.
        bar = new SplitBar(owner.Catalog, percents => SetPercents(percents));

        add = Ui.Named(new Button { Content = Ui.Labeled("IconAdd", "Add project") }, "AddSplitProject");
        add.Click += (_, _) => PickerList.Show(add, ProjectPicker.Create(owner, null, null, (project, task) =>
        {
            // SplitShares.Adding gets the current shares; its first Count entries replace the
            // existing shares, and its last entry becomes the new part's share.
            var grown = SplitShares.Adding(Parts.Select(p => p.Percent).ToArray());
            for (var i = 0; i < Parts.Count; i++)
            {
                Parts[i] = Parts[i] with { Percent = grown[i] };
            }

            // The new part gets an empty description only when every part already has its own, so
            // it shows a box like the others; null means Render adds no description box for it.
            Parts.Add(new SplitPart(project, task, owner.Catalog.Project(project)?.IsBillable ?? false, grown[^1], DescribesEach ? "" : null));
            Render();
            return System.Threading.Tasks.Task.CompletedTask;
        }, Taken(null), true, "Add which project to the split?"));

        equal = Ui.Button("Split equally", () => SetPercents(SplitShares.Equal(Parts.Count)), "link");
        oneDescription = Ui.Tip(Ui.Named(Ui.Button("One description for all", () => DescribedAsOne?.Invoke(), "link"), "SplitOneDescription"), "Show one description on every project, timesheet links included");

        Content = Ui.Stack(10, bar, rows,
            Ui.Columns("Auto,*,Auto,Auto", 8,
                [add, null, Ui.Centered(Ui.Margin(oneDescription, 0, 0, 12, 0)), Ui.Centered(equal)]),
            error);
        Render();
    }

    /// <summary>The parts being shown, in order.</summary>
    public List<SplitPart> Parts { get; }

    /// <summary>True when every project has its own description.</summary>
    public bool DescribesEach => SplitShares.DescribesEach(Parts);

    /// <summary>The split is down to one project; the caller ends it with that part.</summary>
    public event Action<SplitPart>? Ended;

    /// <summary>One description for every project, said once.</summary>
    public event Action? DescribedAsOne;

    /// <summary>The editor rebuilt itself.</summary>
    public event Action? Rendered;

    /// <summary>
    /// Moves the keyboard to one part's description.
    /// </summary>
    public void FocusDescription(int index) => Dispatcher.UIThread.Post(() =>
    {
        // The call is posted so that it runs after a rebuild has put its new boxes in place;
        // TryGetValue skips an index that no longer has a box.
        if (descriptions.TryGetValue(index, out var box))
        {
            box.Focus();
            // The caret goes after the last character, so typing continues the text.
            box.CaretIndex = box.Text?.Length ?? 0;
        }
    });

    /// <summary>The editor's error line.</summary>
    public string? Error { get => error.Text; set { error.Text = value; error.IsVisible = value is { Length: > 0 }; } }

    /// <summary>Rebuilds every row from the parts.</summary>
    public void Render()
    {
        // The keyboard's box, kept across the rebuild.
        var focused = descriptions.FirstOrDefault(d => d.Value.IsFocused).Value;
        // The index is read before the dictionary is cleared, so the box with the same index in
        // the rebuilt rows can take focus again.
        int? onDescription = focused is null ? null : descriptions.First(d => ReferenceEquals(d.Value, focused)).Key;

        bar.Show(Parts);
        rows.Children.Clear();
        durations.Clear();
        descriptions.Clear();

        var minutes = Minutes();
        for (var i = 0; i < Parts.Count; i++)
        {
            // Row takes seconds, so the part's whole minutes are multiplied back by 60.
            rows.Children.Add(Row(i, minutes[i] * 60L));
            if (Parts[i].Description is { } description)
            {
                // A copy of the loop index for the closure; the lambda checks it against Count
                // because parts can be removed after this row was built.
                var part = i;
                rows.Children.Add(DescriptionCompletion.Attach(owner, Description(i),
                    () => part < Parts.Count ? Parts[part].ProjectId : null));
            }
            if (PartErrors.TryGetValue(i, out var message))
            {
                rows.Children.Add(Ui.Margin(Ui.Wrapped(message, "critical", "caption"), 8, 0, 0, 4));
            }
        }

        // At SplitShares.MaxParts parts the Add button is disabled.
        add.IsEnabled = Parts.Count < SplitShares.MaxParts;
        // Split equally is disabled when the shares already match the equal split.
        equal.IsEnabled = !Parts.Select(p => p.Percent).SequenceEqual(SplitShares.Equal(Parts.Count));
        oneDescription.IsVisible = DescribesEach;
        // Assigning the text to itself runs the setter again, so the error line's visibility
        // matches its text after the rebuild.
        Error = error.Text;
        if (onDescription is { } index) FocusDescription(index);
        Rendered?.Invoke();
    }

    /// <summary>
    /// Session seconds are rounded to whole minutes before SplitShares spreads them by percent;
    /// 3630 seconds is 60.5 minutes, and Math.Round's default rounding to even gives 60.
    /// </summary>
    private long[] Minutes() => SplitShares.Minutes((long)Math.Round(seconds() / 60), Parts.Select(p => p.Percent).ToArray());

    /// <summary>The running session's clock reading, while the timer ticks.</summary>
    public void Tick()
    {
        if (!running)
        {
            return;
        }

        var minutes = Minutes();
        // The bound uses both counts so a rebuild that changed the number of rows cannot index
        // past either array.
        for (var i = 0; i < durations.Count && i < minutes.Length; i++)
        {
            // A focused box is skipped so the clock does not overwrite what the user is typing.
            if (!durations[i].IsFocused)
            {
                durations[i].Text = Durations.ShortClock(minutes[i] * 60);
            }
        }
    }

    /// <summary>The description for one project.</summary>
    private TextBox Description(int index)
    {
        var project = owner.Catalog.Project(Parts[index].ProjectId)?.Name ?? "this part";
        var box = Ui.Margin(Ui.Spoken(Ui.Named(new TextBox
        {
            Text = Parts[index].Description,
            PlaceholderText = "What did you do on " + project + "?",
            MaxLength = 3000,
        }, "SplitDescription" + index), "Description for " + owner.Catalog.Name(Parts[index])), 16, 2, 0, 8);

        box.PropertyChanged += (_, e) =>
        {
            // Only text changes are stored, and only while the index still names a part.
            if (e.Property == TextBox.TextProperty && index < Parts.Count)
            {
                Parts[index] = Parts[index] with { Description = box.Text ?? "" };
            }
        };

        // Registered by index so Render and FocusDescription can find the box again.
        descriptions[index] = box;
        return box;
    }

    private void SetPercents(IReadOnlyList<int> next)
    {
        // next must have at least one entry per part; each part is replaced by a copy with its new
        // share.
        for (var i = 0; i < Parts.Count; i++)
        {
            Parts[i] = Parts[i] with { Percent = next[i] };
        }

        Render();
    }

    /// <summary>
    /// Builds the picker's test for project and task pairs already in the split, skipping the row
    /// at except; with null, no index equals it, so every part counts.
    /// </summary>
    private Func<Guid?, Guid?, bool> Taken(int? except) => (project, task) => Parts
        .Where((_, i) => i != except)
        .Any(p => p.ProjectId == project && p.TaskId == task);

    private Control Row(int index, long partSeconds)
    {
        var part = Parts[index];
        var catalog = owner.Catalog;
        var project = catalog.Project(part.ProjectId);
        var label = project is null
            ? Ui.Row(6.0, Ui.Centered(Ui.Res(new Ellipse { Width = 9, Height = 9, StrokeThickness = 1, StrokeDashArray = [2, 2] },
                Shape.StrokeProperty, "TextSecondaryBrush")), Ui.Text("No project", "secondary"))
            : SplitViews.ProjectLabel(project, catalog.Task(part.TaskId));

        var choose = Ui.Spoken(Ui.Classed(new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        }, "field"), "Part " + (index + 1) + ": " + catalog.Name(part));
        choose.Click += (_, _) => PickerList.Show(choose,
            ProjectPicker.Create(owner, part.ProjectId, part.TaskId, (projectId, taskId) =>
            {
                Parts[index] = Parts[index] with
                {
                    ProjectId = projectId,
                    TaskId = taskId,
                    IsBillable = catalog.Project(projectId)?.IsBillable ?? part.IsBillable,
                };
                Render();
                return System.Threading.Tasks.Task.CompletedTask;
            }, Taken(index), false, "Search projects, tasks or clients"));

        var percent = Ui.Spoken(Ui.Classed(new TextBox
        {
            Text = part.Percent.ToString(),
            Width = 52,
            HorizontalContentAlignment = HorizontalAlignment.Right,
        }, "mono"), "Share of " + catalog.Name(part));

        void ApplyPercent()
        {
            // Non-digits are dropped, so "45%" becomes 45; text with no digits fails to parse and
            // the old share is shown again.
            var digits = new string((percent.Text ?? "").Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, out var value) && value != Parts[index].Percent)
            {
                SetPercents(SplitShares.Setting(Parts.Select(p => p.Percent).ToArray(), index, value));
            }
            else
            {
                // Also restores the formatted share when the value is unchanged, tidying text such
                // as "045".
                percent.Text = Parts[index].Percent.ToString();
            }
        }

        percent.LostFocus += (_, _) => ApplyPercent();
        percent.KeyDown += (_, e) =>
        {
            // Shares are read before the key is checked because the arrow keys step this part's
            // share by one from its current value.
            var values = Parts.Select(p => p.Percent).ToArray();
            if (e.Key == Key.Enter) ApplyPercent();
            else if (e.Key == Key.Up) SetPercents(SplitShares.Setting(values, index, values[index] + 1));
            else if (e.Key == Key.Down) SetPercents(SplitShares.Setting(values, index, values[index] - 1));
            else return;
            // Only the three handled keys are marked; any other key returns early so ordinary
            // typing reaches the box.
            e.Handled = true;
        };

        // The minutes this project has right now, editable when the timer stopped.
        var duration = Ui.Spoken(Ui.Tip(Ui.Classed(new TextBox
        {
            Text = Durations.ShortClock(partSeconds),
            Width = 64,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            IsEnabled = !running,
        }, "mono", "bare"), running ? "The timer is running; set the share in percent." : "Type a duration, e.g. 1:15"), "Time on " + catalog.Name(part));

        // Collected in row order so Tick can refresh each row's time by index.
        durations.Add(duration);

        void ApplyDuration()
        {
            // A parsed duration is turned into a percent of the whole session's seconds and
            // applied like a typed share; unparsable or unchanged input restores the shown time.
            if (Durations.Parse(duration.Text ?? "") is { } value && value != partSeconds)
            {
                SetPercents(SplitShares.Setting(Parts.Select(p => p.Percent).ToArray(), index, SplitShares.PercentOf(value, (long)seconds())));
            }
            else
            {
                duration.Text = Durations.ShortClock(partSeconds);
            }
        }

        duration.LostFocus += (_, _) => ApplyDuration();
        duration.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            ApplyDuration();
            e.Handled = true;
        };

        var billable = Ui.Spoken(Ui.Tip(Ui.Classed(new Button
        {
            Content = Ui.Icon("IconMoney", part.IsBillable ? "brand" : "secondary"),
        }, "icon", "small"), part.IsBillable ? "Billable" : "Non-billable"), "Billable: " + catalog.Name(part));
        if (part.IsBillable)
        {
            // A billable part also gets the brand tint behind its icon.
            Ui.Res(billable, Button.BackgroundProperty, "BrandTintBrush");
        }

        billable.Click += (_, _) =>
        {
            // The flag is read from Parts again rather than from the captured part, because the
            // part may have changed since this row was built.
            Parts[index] = Parts[index] with { IsBillable = !Parts[index].IsBillable };
            Render();
        };

        var dismiss = Ui.IconButton("IconDismiss16", "Remove from the split", () =>
        {
            // The remaining shares are worked out from the full array and the index before the
            // part is removed.
            var remaining = SplitShares.Removing(Parts.Select(p => p.Percent).ToArray(), index);
            Parts.RemoveAt(index);
            for (var i = 0; i < Parts.Count; i++)
            {
                Parts[i] = Parts[i] with { Percent = remaining[i] };
            }

            // One project is the old single timer again; the caller ends the split with it.
            if (Parts.Count < 2)
            {
                Ended?.Invoke(Parts[0]);
            }
            else
            {
                Render();
            }
        }, "small");

        // The project chooser takes the stretching column; the share, percent sign, time, billable
        // and remove controls size to their content.
        return Ui.Columns("*,Auto,Auto,Auto,Auto,Auto", 6, [choose, Ui.Centered(percent), Ui.Centered(Ui.Text("%", "secondary")), Ui.Centered(duration), Ui.Centered(billable), Ui.Centered(dismiss)]);
    }
}
