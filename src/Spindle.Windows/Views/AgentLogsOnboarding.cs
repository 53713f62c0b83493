/*
 * Builds a three-card first-run dialog for agent logs. Once the control is attached, it loads
 * review data, time entries and splits for a fixed run of days ending on `today`, reduces them to
 * a `Findings` record, and shows one card above a footer of step dots and buttons. `Render`
 * rebuilds all content from `Current`, `findings` and `choices` after every change, so those
 * fields hold all the state and controls are never patched in place. Until `findings` is set, a
 * loading card shows and the first Next button is disabled. The links card keeps one project
 * choice per repository, seeded from the matcher's guesses, and its footer saves only the choices
 * that differ from the stored link before moving on to the review card.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// The first-run screen for agent logs. It shows what the last week of logs say, which
/// repositories still need a project, and what the app will do from now on about time an
/// agent, not you, worked on. Shown in a dialog the user closes.
/// </summary>
public sealed class AgentLogsOnboarding : UserControl
{
    /// <summary>The window the findings are counted over, and its look-back.</summary>
    public const int FindingDays = 7;

    /// <summary>One more week, so the links step has something to offer.</summary>
    public const int RepositoryDays = 14;

    /// <summary>The cards.</summary>
    public enum Step
    {
        /// <summary>
        /// The declaration order is the card order: `Footer` reads "Step N of 3" from `(int)Current
        /// + 1`, so Found is 1, Link 2 and Review 3.
        /// </summary>
        Found,
        Link,
        Review,
    }

    private readonly MainWindow owner;
    private readonly DateOnly today;
    /// <summary>
    /// Keyed by repository identity, and a null value means no project. `ComputeFindings` only adds
    /// missing keys, so picks made before a reload survive it.
    /// </summary>
    private readonly Dictionary<string, Guid?> choices = [];
    /// <summary>
    /// Stays null until the first `LoadAsync` finishes. `Render` and `Footer` treat null as the
    /// loading state.
    /// </summary>
    private Findings? findings;

    public AgentLogsOnboarding(MainWindow owner, Step step = Step.Found, DateOnly? today = null)
    {
        this.owner = owner;
        // Fixed when the control is built, so every window below stays on the same days even if
        // the dialog is open across midnight.
        this.today = today ?? owner.Time.Today();
        Current = step;
        Name = "AgentLogsOnboarding";
        // Renders at once so the dialog shows the loading card before any data arrives.
        Render();
        // The load waits until the control is in the visual tree, and each new attach loads again.
        // The earlier choices are kept because only missing keys are added.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    /// <summary>Which card is showing.</summary>
    public Step Current { get; private set; }

    /// <summary>What the last week of logs holds, once loaded (null while loading).</summary>
    public Findings? Found => findings;

    private UserTime Time => owner.Time;

    /// <summary>
    /// `FindingDays` consecutive days ending with today, oldest first. With 7, `i = 0` gives today
    /// minus 6 and `i = 6` gives today itself.
    /// </summary>
    private DateOnly[] Week =>
        [.. Enumerable.Range(0, FindingDays).Select(i => today.AddDays(i - FindingDays + 1))];

    /// <summary>
    /// The same shape over `RepositoryDays`: with 14, `Fortnight[0]` is today minus 13 and the last
    /// element is today.
    /// </summary>
    private DateOnly[] Fortnight =>
        [.. Enumerable.Range(0, RepositoryDays).Select(i => today.AddDays(i - RepositoryDays + 1))];

    /// <summary>Reads the logs and the time entries, then shows what they hold.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // Review data covers only the week, while entries and splits cover the whole
            // fortnight. The entry range runs from the start of the fortnight's first day to the
            // start of tomorrow, so today is fully included.
            await owner.Desktop.LoadReviewAsync(Week);
            await owner.LoadEntriesAsync(Time.StartOf(Fortnight[0]), Time.StartOf(Week[^1].AddDays(1)));
            await owner.Splits.LoadAsync(Fortnight);
        }
        catch (Exception exception)
        {
            // A failed load is only reported. `ComputeFindings` and `Render` still run on whatever
            // the owner holds, so the screen always leaves its loading state.
            owner.Notify(exception.Message);
        }
        ComputeFindings();
        Render();
    }

    private void ComputeFindings()
    {
        var splits = owner.Splits;
        var match = splits.Matcher();
        var since = Time.StartOf(Week[0]);
        // Keeps only stopped entries that start within the week. A running timer has no stop, and
        // entries loaded for the fortnight's older days are dropped here.
        var kept = owner.Entries.Where(e => e.Stop is not null && e.Start >= since).ToList();
        // Entry times are passed as Unix milliseconds, and every duration in `Findings` is in
        // milliseconds. The week's attention and the splits' placing decide which tracked time
        // went elsewhere.
        var elsewhere = ActivityFindings.Elsewhere(
            kept.Select(e => new ActivityFindings.Entry(
                e.Start.ToUnixTimeMilliseconds(), e.Stop!.Value.ToUnixTimeMilliseconds(), e.ProjectId, EntryParts.IsSplit(e))),
            splits.Attention(Week),
            splits.Placing());
        // Sums the week's untracked spans into milliseconds.
        var untracked = owner.Desktop.Untracked(Week).Sum(b => (b.End - b.Start).TotalMilliseconds);
        // Repositories are drawn from fortnight attention, so the links card can offer
        // repositories that were active only in the older week.
        var repositories = ActivityFindings.Repositories(splits.Attention(Fortnight));
        foreach (var found in repositories)
        {
            // `TryAdd` stores the matcher's guess only for a repository not seen before. A user
            // pick or an earlier guess is never overwritten.
            choices.TryAdd(found.Repository.Identity, match(found.Repository));
        }
        // Total tracked milliseconds of the kept entries. The cast to long below drops any
        // fraction.
        var tracked = kept.Sum(e => (e.Stop!.Value - e.Start).TotalMilliseconds);
        findings = new Findings(elsewhere, (long)tracked, (long)untracked, repositories);
    }

    // ---------------------------------------------------------------------
    // Shape

    private void Render()
    {
        // While nothing is computed, shows a spinner and a caption. Otherwise it shows the card
        // for `Current`, and any unexpected value falls back to the Found card.
        Control screen = findings is null
            ? Ui.Stack(12,
                new ProgressBar { IsIndeterminate = true, Width = 160 },
                Ui.Text($"Reading the last {FindingDays} days of {AgentLogFormat.Names} logs…", "secondary"))
              .Let(panel =>
              {
                  // Centers the spinner and caption on their own, since the stack itself
                  // stretches.
                  foreach (var child in panel.Children)
                  {
                      child.HorizontalAlignment = HorizontalAlignment.Center;
                  }
                  panel.Margin = new Thickness(0, 100);
                  return panel;
              })
            : Current switch
            {
                Step.Link => LinkStep(findings),
                Step.Review => ReviewStep(),
                _ => FoundStep(findings),
            };
        screen.Margin = new Thickness(32, 28, 32, 24);

        var footer = Ui.Res(new Border { Child = Footer(), Padding = new Thickness(24, 14) }, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
        // Bottom-docked children are placed in order, so the footer sits at the very bottom with
        // the divider just above it. The screen, added last, fills the rest.
        var panel = new DockPanel();
        panel.Children.Add(Ui.Dock(footer, Dock.Bottom));
        panel.Children.Add(Ui.Dock(Ui.Divider(), Dock.Bottom));
        panel.Children.Add(screen);
        Content = panel;
    }

    // ---------------------------------------------------------------------
    // The cards

    private Control FoundStep(Findings found)
    {
        var elsewhere = found.Elsewhere;
        var panel = Ui.Stack(0);

        panel.Children.Add(Ui.Text($"LAST {FindingDays} DAYS", "caption", "strong", "brand"));
        // The large figure appears only when some time went elsewhere. Otherwise the text tells
        // three cases apart: time overlapped agent work but stayed put; the logs hold no agent
        // work; or there was agent work but no tracked time overlapped it.
        if (elsewhere.OtherProjects > 0)
        {
            // Milliseconds divided by 1000, which gives seconds for the hours-and-minutes text.
            var big = Ui.Named(Ui.Text(Durations.HoursMinutes(elsewhere.OtherProjects / 1000.0), "brand", "mono"), "FoundElsewhere");
            big.FontSize = 40;
            big.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(Ui.Margin(big, 0, 8, 0, 0));
            panel.Children.Add(Ui.Wrapped("of tracked time went to other projects than the one on the timer.", "bodyLarge"));
        }
        else
        {
            var text = elsewhere.Entries > 0 || elsewhere.Unlinked > 0
                ? "No tracked time went to another project."
                : found.Repositories.Count == 0
                    ? $"No agent work in the logs in the last {FindingDays} days."
                    : $"No tracked time overlaps agent work in the last {FindingDays} days.";
            panel.Children.Add(Ui.Margin(Ui.Wrapped(text, "subtitle"), 0, 10, 0, 0));
        }

        // The bar and legend appear only with tracked time, which also keeps both `ShareBar` and
        // `share` from dividing by zero.
        if (found.Tracked > 0)
        {
            panel.Children.Add(Ui.Margin(ShareBar(found.Tracked, elsewhere.OtherProjects, elsewhere.Unlinked), 0, 18, 0, 0));
            // For example, 5,400,000 ms elsewhere out of 18,000,000 ms tracked gives 30.
            var share = (int)Math.Round(elsewhere.OtherProjects * 100.0 / found.Tracked);
            var legend = $"{share}% of {Durations.HoursMinutes(found.Tracked / 1000.0)} tracked"
                + (elsewhere.Unlinked > 0 ? " · hatched: repositories without a project" : "");
            panel.Children.Add(Ui.Margin(Ui.Text(legend, "caption", "secondary", "mono"), 0, 6, 0, 0));
        }

        // Three equal star columns, one tile each.
        var tiles = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 10, Margin = new Thickness(0, 22, 0, 0) };
        tiles.Children.Add(Ui.Column(Tile("IconArrowSplit", $"{elsewhere.Entries}", elsewhere.Entries == 1 ? "entry with a split to offer" : "entries with a split to offer"), 0));
        tiles.Children.Add(Ui.Column(Tile("IconLink", Durations.HoursMinutes(elsewhere.Unlinked / 1000.0), "in repositories without a project yet"), 1));
        tiles.Children.Add(Ui.Column(Tile("IconClock", Durations.HoursMinutes(found.Untracked / 1000.0), "of agent work with no timer running"), 2));
        panel.Children.Add(tiles);

        panel.Children.Add(Ui.Margin(Ui.Columns("Auto,*", 6,
            Ui.Icon("IconInfoFilled", "secondary", "small"),
            Ui.Wrapped("Counted by where your prompts went. Time without prompts stays on the timer's project. Nothing changes until you take a suggestion.", "caption", "secondary")), 0, 20, 0, 0));
        return panel;
    }

    private static Control ShareBar(long tracked, long elsewhere, long unlinked)
    {
        // Both shares are clamped so that together they never pass 1. With 10 h tracked, 3 h
        // elsewhere and 9 h unlinked, this gives 0.3 and then min(0.7, 0.9) = 0.7, leaving 0 for
        // the rest.
        var shareElsewhere = Math.Min(1.0, elsewhere / (double)tracked);
        var shareUnlinked = Math.Min(1.0 - shareElsewhere, unlinked / (double)tracked);
        var bar = new Grid { Height = 10, ClipToBounds = true };
        foreach (var share in new[] { shareElsewhere, shareUnlinked, 1.0 - shareElsewhere - shareUnlinked })
        {
            // Floors each weight at 0.0001 star, which also absorbs a remainder that rounding
            // leaves slightly below zero. Such a segment takes almost no width.
            bar.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(0.0001, share), GridUnitType.Star));
        }
        bar.Children.Add(Ui.Column(Ui.Res(new Border(), Border.BackgroundProperty, "BrandBrush"), 0));
        // Column 1 stays empty when nothing is unlinked. Its near-zero weight then keeps it out of
        // sight.
        if (shareUnlinked > 0)
        {
            var hatched = new Rectangle { StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 2, 2 }, Margin = new Thickness(2, 0, 0, 0) };
            hatched = Ui.Res(Ui.Res(hatched, Shape.StrokeProperty, "BrandBrush"), Shape.FillProperty, "BrandTintBrush");
            bar.Children.Add(Ui.Column(hatched, 1));
        }
        bar.Children.Add(Ui.Column(Ui.Res(new Border(), Border.BackgroundProperty, "ChipBackgroundBrush"), 2));
        // The outer border clips the three segments to its rounded corners.
        return new Border { Child = bar, CornerRadius = new CornerRadius(5), ClipToBounds = true };
    }

    private static Control Tile(string icon, string value, string caption)
    {
        var number = Ui.Text(value, "subtitle", "mono");
        var panel = Ui.Stack(4,
            Ui.Icon(icon, "secondary"),
            Ui.Margin(number, 0, 2, 0, 0),
            Ui.Wrapped(caption, "caption", "secondary"));
        // Only the icon is left-aligned; the number and caption keep the stack's own alignment.
        panel.Children[0].HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Res(new Border { Child = panel, Padding = new Thickness(12), CornerRadius = new CornerRadius(8) }, Border.BackgroundProperty, "SubtleFillHoverBrush");
    }

    private Control LinkStep(Findings found)
    {
        // The largest attention, never below 1, becomes the divisor for row bar widths.
        // `DefaultIfEmpty` keeps `Max` from throwing when the list is empty.
        var top = Math.Max(1L, found.Repositories.Select(r => r.Attention).DefaultIfEmpty(1).Max());
        var rows = Ui.Stack(0);
        for (var row = 0; row < found.Repositories.Count; row++)
        {
            // Dividers go only between rows, indented by 34 so they start past the dot column.
            if (row > 0)
            {
                rows.Children.Add(Ui.Margin(Ui.Divider(), 34, 0, 0, 0));
            }
            rows.Children.Add(RepositoryRow(found.Repositories[row], top));
        }

        var fields = Ui.Res(
            Ui.Res(
                new Border
                {
                    Child = new ScrollViewer { Content = rows, MaxHeight = 300 },
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 0),
                },
                Border.BorderBrushProperty, "CardStrokeBrush"),
            Border.BackgroundProperty, "CardBackgroundBrush");
        return Ui.Stack(4,
            Ui.Text("Link repositories to projects", "subtitle"),
            Ui.Wrapped($"Agent work in the last {RepositoryDays} days, most first. Guesses come from repository names and past entries. Links sync to your account.", "secondary"),
            Ui.Margin(fields, 0, 12, 0, 0));
    }

    private Control RepositoryRow(RepositoryFinding found, long most)
    {
        var repository = found.Repository;
        // This is the current pick or guess, and it is null when there is none.
        var selected = choices.GetValueOrDefault(repository.Identity);
        // Uses the chosen project's color, or else a color derived from the repository identity,
        // so an unlinked row still gets a stable color.
        var color = owner.Catalog.Project(selected)?.Color ?? ActivityColors.Of(repository.Identity);

        var header = Ui.Row(8, Ui.Text(repository.Name, "strong"));
        // For an identity with the `origin:` prefix, the rest of the identity is shown as a
        // caption, cut with an ellipsis past 200 pixels.
        if (repository.Identity.StartsWith("origin:", StringComparison.Ordinal))
        {
            header.Children.Add(Ui.Centered(Ui.Text(
                repository.Identity["origin:".Length..],
                "caption",
                "tertiary").Let(t => { t.TextTrimming = TextTrimming.CharacterEllipsis; t.MaxWidth = 200; return t; })));
        }

        // The width scales so that the top repository fills 120 pixels, never below 4. For
        // example, 1 h against a top of 4 h gives 30.
        var bar = new Border
        {
            Height = 4,
            Width = Math.Max(4, 120.0 * found.Attention / most),
            CornerRadius = new CornerRadius(2),
            Background = Ui.ProjectBrush(color, 0.7),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var reading = Ui.Row(8,
            Ui.Centered(new Border { Width = 120, Child = bar }),
            Ui.Text(Durations.HoursMinutes(found.Attention / 1000.0), "caption", "secondary", "mono"));

        // An existing project, a new one, or none; what is picked here is linked at once.
        var picker = RepositoryLinkButton.Create(owner, repository, selected, () =>
        {
            // The picker links right away, so the choice is reread from `owner.Splits` before the
            // card is redrawn.
            choices[repository.Identity] = owner.Splits.ProjectOf(repository);
            Render();
        });

        var rules = BranchRulesButton.Create(owner, repository, true, () =>
        {
            // After a rules change, the choice follows what the splits now report as chosen.
            choices[repository.Identity] = owner.Splits.Chosen(repository);
            Render();
        }, selected);
        rules.HorizontalAlignment = HorizontalAlignment.Left;

        // Three columns: the color dot, then name, usage and rules, then the picker.
        var line = Ui.Columns("Auto,*,Auto", 12,
            Ui.Dot(color, 10),
            Ui.Stack(3, header, reading, rules),
            Ui.Centered(picker));
        line.Margin = new Thickness(0, 10);
        return line;
    }

    private Control ReviewStep()
    {
        // Review items are read afresh at every render, so the count follows whatever `LoadAsync`
        // brought in.
        var items = owner.Desktop.Review(Week);
        var panel = Ui.Stack(0,
            Ui.Named(Ui.Text(
                items.Count == 0 ? $"Nothing to review from the last {FindingDays} days"
                    : $"{items.Count} {(items.Count == 1 ? "suggestion" : "suggestions")} from the last {FindingDays} days",
                "subtitle"), "OnboardingReviewTitle"));
        if (items.Count > 0)
        {
            panel.Children.Add(Ui.Margin(Ui.Text(ReviewItem.Breakdown(items), "secondary"), 0, 4, 0, 0));
        }

        var ways = Ui.Stack(14,
            Way("IconCalendarLtr", "Where suggestions wait", "In the day's review. Open it from the notification area, a day's header in the list or calendar, or the card above the timer the next morning."),
            Way("IconAlert", "When the app interrupts", $"Only when the timer stops, and only for splits where the logs cover at least {SplitSuggestion.StrongCoverage * 100:0}% of the time with {SplitSuggestion.StrongPrompts} or more prompts per project."),
            Way("IconSparkle", "Reading a suggestion", "Ticks are prompts, bars are agent attention, hatched is time the logs don't cover."));
        panel.Children.Add(Ui.Margin(ways, 0, 20, 0, 0));
        return panel;
    }

    private static Control Way(string icon, string title, string caption) =>
        Ui.Columns("Auto,*", 12,
            Ui.Res(
                new Border { Child = Ui.Icon(icon, "brand"), Width = 30, Height = 30, CornerRadius = new CornerRadius(8) },
                Border.BackgroundProperty, "BrandTintBrush").Let(tile =>
            {
                tile.Child!.HorizontalAlignment = HorizontalAlignment.Center;
                tile.Child!.VerticalAlignment = VerticalAlignment.Center;
                tile.VerticalAlignment = VerticalAlignment.Top;
                return tile;
            }),
            Ui.Stack(2, Ui.Text(title, "strong"), Ui.Wrapped(caption, "secondary")));

    // ---------------------------------------------------------------------
    // The strip

    private Control Footer()
    {
        var dots = Ui.Row(6);
        // The current card's dot is widened to 18 and given the brand color; the others stay as
        // 6-pixel dots.
        foreach (var card in new[] { Step.Found, Step.Link, Step.Review })
        {
            var dot = Ui.Res(
                new Border { Height = 6, Width = card == Current ? 18 : 6, CornerRadius = new CornerRadius(3) },
                Border.BackgroundProperty,
                card == Current ? "BrandBrush" : "DividerBrush");
            dots.Children.Add(Ui.Centered(dot));
        }
        // Gives screen readers the position that the dots show only visually.
        Ui.Spoken(dots, $"Step {(int)Current + 1} of 3");

        var buttons = Ui.Row(8);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        switch (Current)
        {
            case Step.Found:
                buttons.Children.Add(Ui.Button("Close", () => owner.Dialogs.Close()));
                // This is false while `findings` is null, because the lifted comparison with null
                // is false. The button is disabled in that state anyway.
                var hasRepositories = findings?.Repositories.Count > 0;
                buttons.Children.Add(Ui.Named(
                    Ui.Button(hasRepositories ? "Next" : "Done", () =>
                    {
                        if (hasRepositories)
                        {
                            Go(Step.Link);
                        }
                        else
                        {
                            owner.Dialogs.Close();
                        }
                    }, "primary"),
                    "OnboardingNext").Let(next => { next.IsEnabled = findings is not null; return next; }));
                break;
            case Step.Link:
                buttons.Children.Add(Ui.Button("Back", () => Go(Step.Found)));
                // The changed links are worked out at render time. Their count sets the label, and
                // the click saves them one at a time in list order.
                var changed = ChangedLinks();
                buttons.Children.Add(Ui.Named(
                    Ui.Button(
                        changed.Count == 0 ? "Next"
                            : changed.Count == 1 ? "Link 1 repository"
                            : $"Link {changed.Count} repositories",
                        async () =>
                        {
                            foreach (var (repository, projectId) in changed)
                            {
                                await owner.Splits.LinkAsync(repository, projectId);
                            }
                            // The Review card opens only after every link call has completed.
                            Go(Step.Review);
                        },
                        owner.Notify,
                        "primary"),
                    "OnboardingLink"));
                break;
            case Step.Review:
                // `count` is the same week's review count that `ReviewStep` shows.
                var count = owner.Desktop.Review(Week).Count;
                buttons.Children.Add(Ui.Named(Ui.Button("Done", () => owner.Dialogs.Close()), "OnboardingDone"));
                if (count > 0)
                {
                    buttons.Children.Add(Ui.Named(
                        Ui.Button($"Review last week ({count})", () => owner.Dialogs.Close(ReviewScope.LastSevenDays(today)), "primary"),
                        "OnboardingReview"));
                }
                break;
        }

        return Ui.Columns("Auto,*", 12, Ui.Centered(dots), buttons);
    }

    /// <summary>Moves to a card.</summary>
    public void Go(Step step)
    {
        // A public entry point for switching cards. It rebuilds the whole view, footer included.
        Current = step;
        Render();
    }

    /// <summary>Repositories changed in the links step that can be saved now.</summary>
    private List<(AgentRepository Repository, Guid ProjectId)> ChangedLinks() =>
        findings is null ? [] :
        findings.Repositories
            .Where(f => choices.GetValueOrDefault(f.Repository.Identity) is { } id && id != owner.Splits.Chosen(f.Repository))
            .Select(f => (f.Repository, choices[f.Repository.Identity]!.Value))
            .ToList();

    /// <summary>What the last week of logs holds.</summary>
    public sealed record Findings(ElsewhereFinding Elsewhere, long Tracked, long Untracked, IReadOnlyList<RepositoryFinding> Repositories);
}

/// <summary>
/// `Let` passes a value to a function and returns whatever that function returns. This lets a
/// control be configured in the middle of an expression, as in `Render` and `Way`.
/// </summary>
internal static class OnboardingLetExtensions
{
    /// <summary>Lets a chain customize one value mid-expression.</summary>
    public static T Let<T>(this T value, Func<T, T> transform) => transform(value);
}
