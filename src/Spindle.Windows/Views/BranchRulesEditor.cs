/*
 * Edits an ordered list of branch-pattern rules for one repository, plus a fallback project for
 * all other branches, shown as a dialog. Rows are mutable Draft objects. Adding, removing, moving
 * or picking a project rebuilds the whole view through Render. Typing only calls Refresh, which
 * updates the recent-branches preview, the problem text and whether Save is enabled. Problem gates
 * Save, the Ctrl+Enter shortcut and SaveAsync itself. Saving passes the rows that have text, in
 * row order, to owner.Splits.LinkAsync and closes the dialog with true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Activity;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// Routes a repository's work on some branches to another project. First match wins.
public sealed class BranchRulesEditor : UserControl
{
    const double PatternWidth = 170;
    readonly MainWindow owner;
    readonly AgentRepository repository;
    readonly ContentControl recent = new();
    readonly TextBlock said = Ui.Named(Ui.Text("", "secondary"), "BranchRulesProblem");
    /// <summary>
    /// Not readonly because each Render replaces it; the Ctrl+Enter handler and Refresh always act
    /// on the current instance.
    /// </summary>
    Button save = new();
    readonly List<Draft> drafts;
    /// <summary>
    /// The fallback project for branches that no rule matches; it starts from the constructor
    /// argument or the repository's current project.
    /// </summary>
    Guid? projectId;
    /// The row that gets focus when the page is next built.
    Draft? focusing;

    public BranchRulesEditor(MainWindow owner, AgentRepository repository, Guid? project = null,
        IReadOnlyList<BranchRule>? rules = null)
    {
        this.owner = owner;
        this.repository = repository;
        Name = "BranchRulesEditor";
        projectId = project ?? owner.Splits.ProjectOf(repository);
        var existing = rules ?? owner.Splits.Rules(repository);
        // With no rules yet, one blank row is shown so there is something to type into; Written
        // ignores blank rows.
        drafts = existing.Count == 0
            ? [new Draft()]
            : [.. existing.Select(r => new Draft { Pattern = r.Pattern, ProjectId = r.ProjectId, TaskId = r.TaskId })];
        KeyDown += (_, e) =>
        {
            // Escape closes with null, so callers waiting for true do nothing.
            if (e.Key == Key.Escape) owner.Dialogs.Close(null);
            else if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control) && Problem() is null) save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            else return;
            // Marked handled only when Escape or Ctrl+Enter acted; other keys return before this
            // line.
            e.Handled = true;
        };
        Render();
    }

    /// The rows, in the order they are written in, including blank ones.
    public IReadOnlyList<Draft> Drafts => drafts;

    public static Task<object?> ShowAsync(MainWindow owner, AgentRepository repository, Guid? project = null) =>
        owner.Dialogs.ShowOverAsync(new BranchRulesEditor(owner, repository, project), 580);

    /// The rows that have a pattern.
    List<Draft> Written => [.. drafts.Where(d => d.Trimmed.Length > 0)];

    /// What to say about the rules, or `null` if they can be saved.
    public string? Problem()
    {
        // Checks run in order and the first failure is returned; zero written rules is fine once
        // the fallback project is set.
        if (projectId is null) return "Choose the project for the other branches.";
        var written = Written;
        if (written.Any(d => d.ProjectId is null)) return "Choose a project for each rule.";
        var patterns = written.Select(d => d.Trimmed.ToLowerInvariant()).ToList();
        if (patterns.Distinct().Count() != patterns.Count) return "Each pattern can have one rule.";
        if (written.Any(d => d.Trimmed.Length > 255))
            return "A pattern can be at most 255 characters.";
        return null;
    }

    void Render()
    {
        // recent and said are reused across renders, and an Avalonia control can have only one
        // parent, so they are detached from the old panel before the new layout adds them.
        foreach (var child in new Control[] { recent, said })
            if (child.Parent is Panel panel) panel.Children.Remove(child);
        var title = Ui.Text("Different projects by branch", "subtitle");
        var repositoryRow = Ui.Row(8, Ui.Text(repository.Name, "medium"));
        // Only an "origin:" identity is shown, without that prefix, trimmed to 320 pixels.
        if (repository.Identity.StartsWith("origin:", System.StringComparison.Ordinal))
        {
            var identity = Ui.Centered(Ui.Text(repository.Identity["origin:".Length..], "caption", "tertiary"));
            identity.TextTrimming = TextTrimming.CharacterEllipsis;
            identity.MaxWidth = 320;
            repositoryRow.Children.Add(identity);
        }
        var explain = Ui.Wrapped("Work on branches that match a rule goes to its project. A session " +
                                 "counts when all of its branches match; the first rule that matches wins. " +
                                 "Use * for any characters, as in acme/* or ACME-*.", "secondary");
        var rows = Ui.Stack(8);
        foreach (var draft in drafts) rows.Children.Add(RuleRow(draft));
        var add = Ui.Named(Ui.Button(Ui.Row(5, Ui.Centered(Ui.Icon("IconAdd", "small")), Ui.Centered(Ui.Text("Add rule"))),
            () => { var draft = new Draft(); drafts.Add(draft); focusing = draft; Render(); }, "link"), "BranchRuleAdd");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        // At most 20 rows, blank ones included, can exist through this button.
        add.IsEnabled = drafts.Count < 20;
        rows.Children.Add(add);
        rows.Children.Add(Ui.Margin(Ui.Divider(), 0, 4, 0, 4));
        var others = Ui.Centered(Ui.Text("Other branches", "secondary"));
        others.Width = PatternWidth;
        rows.Children.Add(Ui.Row(10, others, Arrow(),
            Ui.Named(ProjectButton(projectId, null, false, (project, _) => projectId = project), "BranchRulesOther")));

        var body = Ui.Stack(0, title,
            Ui.Margin(repositoryRow, 0, 4, 0, 0),
            Ui.Margin(explain, 0, 10, 0, 0),
            Ui.Margin(rows, 0, 16, 0, 0), recent);
        body.Margin = new Thickness(28, 24, 28, 20);

        save = Ui.Named(Ui.Button("Save", SaveAsync, owner.Notify, "primary"), "BranchRulesSave");
        save.MinWidth = 100;
        var cancel = Ui.Button("Cancel", () => owner.Dialogs.Close(null));
        cancel.MinWidth = 100;
        // Unlinking the repository removes its branch rules too.
        var chosen = owner.Splits.Chosen(repository);
        var remove = chosen is null ? null : Ui.Tip(Ui.Named(Ui.Button("Unlink Repository", async () =>
        {
            await RepositoryLinkButton.UnlinkAsync(owner, repository);
            owner.Dialogs.Close(true);
        }, owner.Notify, "danger"), "BranchRulesUnlink"),
            $"{repository.Name}'s work goes to no project, and its branch rules go");
        var footer = new Border
        {
            Padding = new Thickness(24, 14),
            Child = Ui.Columns("Auto,*,Auto,Auto", 8, remove, Ui.Margin(Ui.Centered(said), remove is null ? 0 : 8, 0, 0, 0), cancel, save),
        };
        var strip = Ui.Res(footer, Border.BackgroundProperty, "CardBackgroundSecondaryBrush");
        var ui = new DockPanel();
        ui.Children.Add(Ui.Dock(strip, Dock.Bottom));
        ui.Children.Add(Ui.Dock(Ui.Divider(), Dock.Bottom));
        ui.Children.Add(new ScrollViewer { Content = body, MaxHeight = 620 });
        Content = ui;
        // Must run after save is reassigned above, or the enabled state would be set on the
        // discarded button.
        Refresh();
    }

    static Control Arrow() => Ui.Centered(Ui.Text("→", "tertiary"));

    Control RuleRow(Draft draft)
    {
        var box = new TextBox { Text = draft.Pattern, PlaceholderText = "acme/*", Width = PatternWidth, Name = "BranchRulePattern" };
        var pattern = Ui.Spoken(Ui.Classed(box, "mono"), "Branches");
        // Typing updates the draft and calls Refresh, not Render, so the text box is not rebuilt
        // and keeps focus and caret.
        pattern.TextChanged += (_, _) => { draft.Pattern = pattern.Text ?? ""; Refresh(); };
        if (ReferenceEquals(focusing, draft))
        {
            // Cleared so that only the next build focuses this row; focusing waits until the box
            // is in the visual tree.
            focusing = null;
            pattern.AttachedToVisualTree += (_, _) => pattern.Focus();
        }
        var project = Ui.Named(ProjectButton(draft.ProjectId, draft.TaskId, true,
            (p, t) => { draft.ProjectId = p; draft.TaskId = t; }), "BranchRuleProject");
        var remove = Ui.Tip(Ui.IconButton("IconDismiss", "Remove the rule for " + (draft.Trimmed.Length == 0 ? "these branches" : draft.Trimmed),
            () => { drafts.Remove(draft); if (drafts.Count == 0) drafts.Add(new Draft()); Render(); }, "subtle"), "Remove this rule");
        // The first rule that matches wins, so a rule can be moved above the one before it.
        var at = drafts.IndexOf(draft);
        // Reverse over two items swaps this row with the one above: at 2 swaps indices 1 and 2.
        var up = Ui.Named(Ui.Tip(Ui.Spoken(Ui.Button("↑", () => { drafts.Reverse(at - 1, 2); Render(); }, "subtle"),
            "Move the rule up"), "Move this rule up: the first rule that matches wins"), "BranchRuleUp");
        // The top row has nothing above it.
        up.IsEnabled = at > 0;
        return Ui.Columns("Auto,Auto,*,Auto,Auto", 10, pattern, Arrow(), project, Ui.Centered(up), Ui.Centered(remove));
    }

    void Refresh()
    {
        recent.Content = Recent();
        var problem = Problem();
        // Save is enabled exactly when Problem returns null.
        save.IsEnabled = problem is null;
        said.Text = problem is null || (Written.Count == 0 && projectId is not null) ? "" : problem;
    }

    Button ProjectButton(Guid? project, Guid? task, bool tasks, Action<Guid?, Guid?> onChange)
    {
        var catalog = owner.Catalog;
        // The label shows the chosen project's colour dot and name, and the task name after "·"
        // when one is found.
        Control label = catalog.Project(project) is { } selected
            ? Ui.Row(6, Ui.Centered(Ui.Dot(selected.Color, 8)), Ui.Centered(Ui.Text(selected.Name)),
                catalog.Task(task) is { } current ? Ui.Centered(Ui.Text("· " + current.Name, "secondary")) : null)
            : Ui.Text("Choose project", "secondary");
        var content = new Button { Content = Ui.Columns("*,Auto", 6, label, Ui.Centered(Ui.Icon("IconChevronUpDown", "tertiary", "small"))) };
        content.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        content.MinWidth = 200;
        content.Padding = new Thickness(10, 5, 10, 6);
        var button = Ui.Spoken(content,
            catalog.Project(project)?.Name ?? "Choose project");
        button.Click += (_, _) => PickerList.Show(button, ProjectPicker.Create(owner, project, task,
            (p, t) =>
            {
                // A pick without a project is ignored; for the fallback button any task is
                // dropped.
                if (p is not null) onChange(p, tasks ? t : null);
                // Labels are built once, so the view is rebuilt to show the new choice, even when
                // the pick was ignored.
                Render();
                return Task.CompletedTask;
            }, (p, t) => p is null || (!tasks && t is not null), false,
            tasks ? "Which project and task are these branches for?" : "Which project are the other branches for?", null));
        return button;
    }

    Control? Recent()
    {
        var branches = owner.Splits.Branches(repository);
        // With no known branches, recent.Content becomes null and the preview card is not shown.
        if (branches.Count == 0) return null;
        var catalog = owner.Catalog;
        var written = Written;
        var rows = Ui.Stack(6, Ui.Text("Recent branches", "caption", "strong", "secondary"));
        // Only the first six branches are previewed.
        foreach (var branch in branches.Take(6))
        {
            // The first rule to match a branch is the one that routes it.
            var rule = written.FirstOrDefault(d => d.ProjectId is not null && BranchRule.Match(d.Trimmed, branch));
            var name = Ui.Text(branch, "mono");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.MaxWidth = 220;
            var row = Ui.Row(6, Ui.Centered(name),
                Arrow());
            // When no rule matches, the branch shows the fallback project; "No project" appears
            // when the catalog has no project for that id.
            if (catalog.Project(rule?.ProjectId ?? projectId) is { } rulesProject)
            {
                row.Children.Add(Ui.Centered(Ui.Dot(rulesProject.Color, 8)));
                row.Children.Add(Ui.Centered(Ui.Text(rulesProject.Name)));
                if (catalog.Task(rule?.TaskId) is { } task) row.Children.Add(Ui.Centered(Ui.Text("· " + task.Name, "secondary")));
            }
            else row.Children.Add(Ui.Centered(Ui.Text("No project", "secondary")));
            // The "rule" badge marks branches routed by a rule rather than by the fallback.
            if (rule is not null) row.Children.Add(Ui.Centered(Ui.Text("rule", "caption", "strong", "brand")));
            Ui.Spoken(row, branch + " goes to " + (catalog.Project(rule?.ProjectId ?? projectId)?.Name ?? "no project")
                + (rule is not null ? " by a rule" : ""));
            rows.Children.Add(Ui.Named(row, "BranchRulesBranch"));
        }
        var card = new Border { Child = rows, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 18, 0, 0) };
        return Ui.Named(Ui.Res(card, Border.BackgroundProperty, "SubtleFillHoverBrush"), "BranchRulesRecent");
    }

    public async Task SaveAsync()
    {
        // Checked again because this method is public and can be called whatever the Save button's
        // state.
        if (projectId is not { } project || Problem() is not null) return;
        // ProjectId has a value here because Problem requires one on each written row; row order
        // is kept, so the first matching rule still wins. If LinkAsync throws, the dialog stays
        // open.
        await owner.Splits.LinkAsync(repository, project, [.. Written.Select(d => new BranchRule(d.Trimmed, d.ProjectId!.Value, d.TaskId))]);
        owner.Dialogs.Close(true);
    }

    /// One row: a branch pattern, and the project its matches go to.
    public sealed class Draft
    {
        public string Pattern { get; set; } = "";
        public Guid? ProjectId { get; set; }
        public Guid? TaskId { get; set; }
        /// <summary>
        /// Trimmed is what gets validated, matched and saved; Pattern keeps the raw text shown in
        /// the box.
        /// </summary>
        public string Trimmed => Pattern.Trim();
    }
}
