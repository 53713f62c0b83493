using Avalonia.Controls;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// Views of a split built out of what <see cref="Catalog"/> computes: a row of dots, a
/// label naming each part with its share, a segmented meter, and a thin thread. Only colors
/// a target's own project wears are colored at all.
/// </summary>
internal static class SplitViews
{
    /// <summary>
    /// Project {· task} {· client} — the project's name in its color, beside its dot.
    /// </summary>
    public static Control ProjectLabel(ProjectResponse project, TaskResponse? task = null, ClientResponse? client = null)
    {
        var label = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, };
        label.Inlines!.Add(new Avalonia.Controls.Documents.Run(project.Name)
        {
            FontWeight = FontWeight.Medium,
            Foreground = Ui.ProjectBrush(project.Color),
        });
        if (task is not null) label.Inlines.Add(Secondary(label, $" · {task.Name}"));
        if (client is not null) label.Inlines.Add(Secondary(label, $" · {client.Name}"));
        return Ui.Columns("Auto,*", 6, Ui.Dot(project.Color), label);
    }

    /// <summary>ProjectLabel for the entry this card shows, "No project" when it has none.</summary>
    public static Control ProjectOrNone(Catalog catalog, Guid? projectId, Guid? taskId, bool withClient = false)
    {
        var project = catalog.Project(projectId);
        // Without a project, neither the task nor the client is shown.
        return project is null
            ? Ui.Centered(Ui.Text("No project", ["secondary"]))
            : ProjectLabel(project, catalog.Task(taskId), withClient ? catalog.Client(project.ClientId) : null);
    }

    /// <summary>
    /// One dot per part, each stroked in the card's background color and overlapping the
    /// next by 35% of its diameter, so adjacent dots keep a clear seam.
    /// </summary>
    public static Control Dots(Catalog catalog, IReadOnlyList<SplitPart> parts, double size = 9)
    {
        // Negative spacing makes each dot overlap the next by 35% of its diameter; at the default
        // size of 9 that is 3.15px.
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = -size * 0.35, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        foreach (var part in parts)
        {
            var dot = Ui.Dot(catalog.ColorOf(part), size);
            dot.StrokeThickness = 1.5;
            // The stroke is bound to the card background resource, so the seam between overlapping
            // dots follows a theme change instead of keeping the old color.
            Ui.Res(dot, Avalonia.Controls.Shapes.Ellipse.StrokeProperty, "SolidCardBackgroundBrush");
            row.Children.Add(dot);
        }
        return row;
    }

    /// <summary>
    /// Dots plus the split's label, "P1 K% · P2 R%", with tabular numbers and "No project"
    /// named wherever a part has none.
    /// </summary>
    public static Control Label(Catalog catalog, IReadOnlyList<SplitPart> parts)
    {
        var label = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // The separator goes before every part but the first.
            if (i > 0) label.Inlines!.Add(Secondary(label, " · "));
            var name = new Avalonia.Controls.Documents.Run(catalog.Project(part.ProjectId)?.Name ?? "No project") { FontWeight = FontWeight.Medium };
            // A part whose color yields no brush keeps the TextBlock's default foreground.
            if (Ui.ProjectBrush(catalog.ColorOf(part)) is { } brush) name.Foreground = brush;
            label.Inlines!.Add(name);
            label.Inlines.Add(Secondary(label, $" {part.Percent}%"));
        }
        // Tabular figures give every digit the same width, so percentages of different parts line
        // up.
        label.FontFeatures = FontFeatureCollection.Parse("+tnum");
        return Ui.Tip(Ui.Columns("Auto,*", 6, Dots(catalog, parts), label), $"Split: {catalog.Describe(parts)}");
    }

    /// <summary>
    /// A meter of segments in the parts' own proportions, 1px apart, clipped to rounded ends.
    /// </summary>
    public static Control Meter(Catalog catalog, IReadOnlyList<SplitPart> parts, double height = 4)
    {
        var meter = new Grid { Height = height, ColumnSpacing = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        for (var i = 0; i < parts.Count; i++)
        {
            // Each part's percent is its star weight, so parts of 60 and 40 take 60* and 40* of
            // the width left after the 1px gaps.
            meter.ColumnDefinitions.Add(new ColumnDefinition(parts[i].Percent, GridUnitType.Star));
            meter.Children.Add(Ui.Column(Segment(catalog.ColorOf(parts[i]), height), i));
        }
        // A radius of half the height rounds the ends into a pill (2 at height 4), and clipping
        // trims the square segments at both ends to that shape.
        return new Border { Child = meter, CornerRadius = new Avalonia.CornerRadius(height / 2), ClipToBounds = true, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    }

    /// <summary>
    /// A thin thread: each part's share as a rounded 3px bar in its own color, 2px apart.
    /// </summary>
    public static Control Thread(Catalog catalog, IReadOnlyList<SplitPart> parts)
    {
        var thread = new Grid { Height = 3, ColumnSpacing = 2 };
        for (var i = 0; i < parts.Count; i++)
        {
            thread.ColumnDefinitions.Add(new ColumnDefinition(parts[i].Percent, GridUnitType.Star));
            var dot = Segment(catalog.ColorOf(parts[i]), 3);
            // 1.5 is half the 3px height, so every bar has fully rounded ends.
            dot.CornerRadius = new Avalonia.CornerRadius(1.5);
            thread.Children.Add(Ui.Column(dot, i));
        }
        return thread;
    }

    /// <summary>A segment wears its project's color, else the tertiary text brush.</summary>
    private static Border Segment(string? color, double height)
    {
        var segment = new Border { Height = height };
        if (Ui.ProjectBrush(color) is { } brush) segment.Background = brush;
        else Ui.Res(segment, Border.BackgroundProperty, "TextTertiaryBrush");
        return segment;
    }

    /// <summary>A Run that recolors itself when the page's secondary text does.</summary>
    private static Avalonia.Controls.Documents.Run Secondary(TextBlock owner, string text)
    {
        var run = new Avalonia.Controls.Documents.Run(text);
        // Subscribing to the resource makes the run recolor whenever the owner's secondary brush
        // changes; a value that is not a brush clears the foreground.
        owner.GetResourceObservable("TextSecondaryBrush").Subscribe(new Observer(value => run.Foreground = value as IBrush));
        return run;
    }

    /// <summary>
    /// This adapter only forwards values; completion and errors are ignored.
    /// </summary>
    private sealed class Observer(Action<object?> next) : System.IObserver<object?>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(object? value) => next(value);
    }
}
