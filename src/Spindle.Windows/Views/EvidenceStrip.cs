using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// The split suggestion drawn as evidence: the entry's span on a track, where each piece is a
/// solid block in its own project's colour, open stretches are a faint hatched band, and tick
/// marks show where each prompt landed.
/// </summary>
public sealed class EvidenceStrip : Control
{
    private const double TickHeight = 9;
    private const double BarHeight = 4;

    private readonly MainWindow owner;
    private readonly SplitSuggestion suggestion;

    public EvidenceStrip(MainWindow owner, SplitSuggestion suggestion)
    {
        this.owner = owner;
        this.suggestion = suggestion;
        // Seventeen pixels holds the ticks (0 to 9) and the open band, which runs from 9.5 to 16.5
        // around the track at 11.
        Height = TickHeight + 8;
        MinWidth = 120;
        // The strip says nothing of the projects it names to a screen reader; the spoken text does.
        _ = Ui.Spoken(this, Spoken(owner, suggestion));
    }

    /// <summary>The strip above the span it covers, which is what says where it begins and ends.</summary>
    public static Control WithTimes(MainWindow owner, SplitSuggestion suggestion) =>
        Ui.Stack(2, new EvidenceStrip(owner, suggestion),
            Ui.Columns("Auto,*,Auto", 0,
                Ui.Text(owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(suggestion.Start)), "caption", "tertiary", "mono"),
                new Panel(),
                Ui.Text(owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(suggestion.End)), "caption", "tertiary", "mono")));

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var span = suggestion.End - suggestion.Start;

        double X(long at) => (at - suggestion.Start) / (double)span * width;

        // The guard has to come before any call to X: with a zero span X would divide by zero. X
        // maps a time onto the width; with a span of 60000 ms and a width of 300, a moment 30000
        // ms after Start lands at x = 150.
        if (span <= 0 || width <= 0) return;

        const double trackY = TickHeight + 2;
        var track = this.FindResource(ActualThemeVariant, "TextTertiaryBrush") as IBrush ?? Brushes.Gray;
        context.DrawRectangle(track, null, new Rect(0, trackY + 1.5, width, 1));

        // Open stretches: the fallback target's colour, faintly, with a hatching overlay.
        var openColor = suggestion.Fallback is { } openTarget ? SplitChips.ColorOf(owner, openTarget) : null;
        // With no fallback target, or no brush for its colour, the hatch and the tint use the
        // track's brush.
        var hatch = Ui.ProjectBrush(openColor, 1.0) ?? track;
        var hatchPen = new Pen(hatch, 1.25);
        foreach (var (from, to) in suggestion.Open)
        {
            var x = X(from);
            // Pieces shorter than a pixel, or of zero length, still draw as at least one pixel.
            var w = Math.Max(1, X(to) - x);
            var band = new Rect(x, trackY - 1.5, w, BarHeight + 3);
            // The clip keeps the diagonal hatch lines inside the band. It is released at the end
            // of each iteration, so one band's clip never narrows the next.
            using var _ = context.PushClip(band);
            context.DrawRectangle(Ui.ProjectBrush(openColor, 0.18) ?? track, null, band);
            // Each line rises one band height over one band height (7 over 7), so it runs at 45
            // degrees. Starting one step left of the band means its left edge is hatched too.
            var step = band.Height;
            for (var hatchX = band.Left - step; hatchX < band.Right; hatchX += 3.5)
                context.DrawLine(hatchPen, new Point(hatchX, band.Bottom), new Point(hatchX + step, band.Top));
        }

        // The pieces themselves: solid project colours, in order, on top of the open tints.
        foreach (var piece in suggestion.Pieces)
        {
            var x = X(piece.Start);
            var w = Math.Max(1, X(piece.End) - x);
            context.DrawRectangle(Ui.ProjectBrush(SplitChips.ColorOf(owner, piece.Target)), null,
                new Rect(x, trackY, w, BarHeight), 2, 2);
        }

        // Prompt ticks above the track, in their project's colour.
        foreach (var prompt in suggestion.Prompts)
        {
            // A tick is 1.5 wide and centred on its moment, then clamped into 0 to width − 1.5. A
            // prompt at Start therefore sits at 0 instead of hanging off the left edge.
            var x = Math.Min(width - 1.5, Math.Max(0, X(prompt.At) - 0.75));
            context.DrawRectangle(Ui.ProjectBrush(SplitChips.ColorOf(owner, prompt.Target)), null,
                new Rect(x, 0, 1.5, TickHeight), 0.75, 0.75);
        }
    }

    /// <summary>
    /// A target's project in plain words. A target without a project is named by its repository,
    /// or as "a repository" when it has none.
    /// </summary>
    public static string NameOf(MainWindow owner, SplitTarget target) =>
        target.ProjectId is { } id
            ? owner.Catalog.Project(id)?.Name ?? "a project"
            : target.Repository?.Name ?? "a repository";

    /// <summary>The chips' reading plus the stretch's span, for the timeline bar's own name.</summary>
    public static string Spoken(MainWindow owner, SplitSuggestion suggestion)
    {
        var touches = suggestion.Touches;
        var parts = suggestion.Parts.Select(part =>
        {
            // A part with no prompts reads as "0 prompts", not a missing count.
            var prompts = touches.GetValueOrDefault(part.Target);
            // The spoken time counts the unattributed stretch as well as the attention time. Both
            // are divided by 1000 before formatting.
            var text = $"{NameOf(owner, part.Target)} {Durations.HoursMinutes((part.Attention + part.Unattributed) / 1000.0)}, {prompts} {(prompts == 1 ? "prompt" : "prompts")}";
            return part.Unattributed > 0
                ? text + $", with {Durations.HoursMinutes(part.Unattributed / 1000.0)} the agent logs don't account for"
                : text;
        });
        var sentences = new System.Collections.Generic.List<string>
        {
            $"Agent activity from {owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(suggestion.Start))} to {owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(suggestion.End))}: {string.Join("; ", parts)}."
        };
        // The first stretch is where the activity starts, which the opening sentence already says,
        // so only later moves are spoken. With no stretches the reading is that one sentence.
        if (suggestion.Stretches is { } used)
            sentences.AddRange(used.Skip(1).Select(stretch =>
                $"The work moved to {NameOf(owner, stretch.Target)} at {owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(stretch.Start))}."));
        return string.Join(" ", sentences);
    }

    /// <summary>
    /// The timeline bar's reading made legible: the strip with its times, one line per part with
    /// its own project, how many prompts landed there and its time, and the hatched remainder
    /// called by what it is.
    /// </summary>
    public static Control Popover(MainWindow owner, SplitSuggestion suggestion)
    {
        var touches = suggestion.Touches;
        var panel = Ui.Stack(8, WithTimes(owner, suggestion));
        foreach (var part in suggestion.Parts)
        {
            var prompts = touches.GetValueOrDefault(part.Target);
            panel.Children.Add(Ui.Columns("Auto,*,Auto", 6,
                Ui.Centered(Ui.Dot(SplitChips.ColorOf(owner, part.Target), 8)),
                Ui.Text(NameOf(owner, part.Target), "medium"),
                Ui.Text($"{prompts} {(prompts == 1 ? "prompt" : "prompts")} · {Durations.HoursMinutes((part.Attention + part.Unattributed) / 1000.0)}", "secondary", "mono")));
        }

        // Only the first part with unattributed time is described; later ones get no line of their
        // own.
        if (suggestion.Parts.FirstOrDefault(part => part.Unattributed > 0) is { } open)
            panel.Children.Add(Ui.Wrapped(
                $"Hatched: {Durations.HoursMinutes(open.Unattributed / 1000.0)} the logs don't account for, " +
                    $"which stays on {NameOf(owner, open.Target)}.",
                "caption", "secondary"));

        return new Avalonia.Controls.Border { Child = panel, Width = 280 };
    }
}

/// <summary>
/// A machine suggestion's idiom, one place: a hatched band hugging the wrapped box, so it
/// reads as "proposed" apart from its wrapper. Radius matches the wrapper's so the hatch traces
/// the same corners rather than cutting square corners inside rounded ones.
/// </summary>
public sealed class HatchedEdge : Control
{
    private readonly IBrush? brush;

    /// <summary>How thick the hatched band is, in pixels.</summary>
    public double Band { get; init; } = 4;

    /// <summary>The wrapped box's corner radius, so the hatch follows its corners.</summary>
    public double Radius { get; init; } = 5;

    /// <summary>The given colour at reduced opacity, falling back to the theme's.</summary>
    public HatchedEdge(string? hex)
    {
        brush = Ui.ProjectBrush(hex, 0.7);
        // The edge only decorates, so clicks pass through to the box it wraps.
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        var outer = new Rect(Bounds.Size);
        if (outer.Width <= 0 || outer.Height <= 0) return;
        var stripe = brush ?? this.FindResource(ActualThemeVariant, "TextSecondaryBrush") as IBrush ?? Brushes.Gray;
        var band = new RectangleGeometry(outer, Radius, Radius);
        // The inner corners shrink by the band width, never below zero, so the inner outline stays
        // parallel to the outer one.
        var inner = new RectangleGeometry(outer.Deflate(Band), Math.Max(0, Radius - Band), Math.Max(0, Radius - Band));
        var pen = new Pen(stripe, 1);
        using var clip = context.PushGeometryClip(new CombinedGeometry(GeometryCombineMode.Exclude, band, inner));
        // Starting at −Height lets the 45-degree stripes reach the left corner. The exclude clip
        // keeps them to the ring between the two outlines.
        for (var x = -outer.Height; x < outer.Width; x += 5)
            context.DrawLine(pen, new Point(x, outer.Height), new Point(x + outer.Height, 0));
    }
}

/// <summary>
/// The project picker button both choosers use: the project's colour dot and name, or that
/// no project is linked yet, with the chevron inside the picker anatomy. Choosing a project
/// links the repository; choosing none unlinks it.
/// </summary>
static class RepositoryLinkButton
{
    public static Button Create(MainWindow owner, AgentRepository repository,
        Guid? projectId, Action changed)
    {
        var catalog = owner.Catalog;
        Avalonia.Controls.Control label =
            catalog.Project(projectId) is { } linked
                ? Ui.Row(6, Ui.Centered(Ui.Dot(linked.Color, 8)), Ui.Centered(Ui.Text(linked.Name)))
                : Ui.Text("No project", "secondary");
        var button = new Button
        {
            Content = Ui.Columns("*,Auto", 6, label, Ui.Centered(Ui.Icon("IconChevronUpDown", "tertiary", "small"))),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            MinWidth = 180,
            Padding = new Thickness(10, 5, 10, 6)
        };
        var named = Ui.Spoken(Ui.Tip(Ui.Named(button, "RepositoryProject"),
                $"Where {repository.Name}'s agent work goes. Choose No project to unlink it."),
            $"{repository.Name}: {catalog.Project(projectId)?.Name ?? "no project"}");
        named.Click += (_, _) => PickerList.Show(named, ProjectPicker.Create(owner, projectId, null, async (chosen, _) =>
        {
            if (chosen is { } id)
            {
                // Choosing the already linked project does nothing. Choosing none while already
                // unlinked skips the unlink and its undo notice. changed() runs in every case.
                if (id != projectId)
                    await owner.Splits.LinkAsync(repository, id);
            }
            else if (!owner.Splits.IsNoProject(repository))
            {
                await UnlinkAsync(owner, repository);
            }
            changed();
        }, (_, task) => task != null, false, $"Which project is {repository.Name} for?", null));
        return named;
    }

    /// <summary>
    /// Severs a repository's link and puts the before-state back as the way to undo it,
    /// whichever of the two places it was done from.
    /// </summary>
    public static async Task UnlinkAsync(MainWindow owner, AgentRepository repository)
    {
        // The choice is read before the unlink so that Undo restores what was there, not the
        // unlinked state.
        var before = owner.Splits.ChoiceOf(repository);
        await owner.Splits.UnlinkAsync(repository);
        owner.Notices.Show($"Unlinked {repository.Name}", Shell.NoticeKind.Success,
            ("Undo", () => owner.Splits.ChooseAsync(repository, before)));
    }
}
