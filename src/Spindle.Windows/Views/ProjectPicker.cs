using Avalonia.Controls;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>The search-picker over the catalog of projects and tasks, shared by every surface that picks an assignment. What a surface does with the pick is passed in.</summary>
internal static class ProjectPicker
{
    /// <summary>A picker over the catalog: rows filter by whichever of the project's name, its client's name, and its task names contains the typed term (case-insensitive). [taken] hides assignments already present elsewhere; [choosingAnew] marks no row as checked and leaves out the agents section; [onSplit], when given, adds a "Split time between projects…" row at the empty term. Where the rules allow it, a row creates a project named by the search text.</summary>
    public static PickerList Create(MainWindow owner, Guid? projectId, Guid? taskId, Func<Guid?, Guid?, Task> onChange,
        Func<Guid?, Guid?, bool>? taken = null, bool choosingAnew = false, string placeholder = "Search projects, tasks or clients",
        Func<Task>? onSplit = null)
    {
        // By default nothing counts as taken, so nothing is hidden.
        taken ??= (_, _) => false;
        // Assigned after Rows is defined. Pick and the split row close the picker through this
        // captured variable.
        PickerList? picker = null;
        async Task Pick(Guid? project, Guid? task)
        {
            picker?.Close();
            await onChange(project, task);
        }

        IReadOnlyList<PickerRow> Rows(string term)
        {
            // An empty term matches every row.
            bool any(params string[] words) => term.Length == 0 || words.Any(w => w.Contains(term, StringComparison.CurrentCultureIgnoreCase));
            var rows = new List<PickerRow>();
            // Projects agents worked in recently, offered only at the empty term and not when choosing anew.
            if (term.Length == 0 && !choosingAnew)
            {
                var agents = AgentsNow(owner, taken).Select(a => new PickerRow(
                    $"agents:{a.Project.Id}:{a.Task?.Id}",
                    IconRow(Ui.Dot(a.Project.Color, 9), Ui.Row(4, Ui.Text(a.Project.Name), a.Task is { } task ? Ui.Text($"· {task.Name}", "secondary") : null)),
                    Pick: () => Pick(a.Project.Id, a.Task?.Id))).ToList();
                if (agents.Count > 0)
                {
                    var heading = Ui.Tip(Ui.Row(5, Ui.Centered(Ui.Icon("IconSparkle", "brand", "small")), Ui.Centered(Ui.Text("Agents now", "sectionHeader"))),
                        "Projects agents worked in during the last 15 minutes, from your linked repositories");
                    rows.Add(new("agents", Ui.Margin(heading, 8, 6, 0, 2)));
                    rows.AddRange(agents);
                    rows.Add(new("agents-end", Ui.Margin(Ui.Divider(), 8, 4, 8, 4)));
                }
            }
            if (any("No project") && !taken(null, null))
                rows.Add(new("none", IconRow("IconFolder", Ui.Text("No project", "secondary"), secondary: true), !projectId.HasValue && !choosingAnew, () => Pick(null, null)));
            foreach (var group in owner.Catalog.ProjectGroups(projectId))
            {
                var clientName = group.Client?.Name ?? "";
                var inside = new List<PickerRow>();
                foreach (var project in group.Projects)
                {
                    // Done tasks are hidden except the current one, so the existing pick stays
                    // visible. A task matches on its own name, its project's or its client's.
                    var tasks = project.Tasks.Where(t => (!t.IsDone || t.Id == taskId)
                        && any(t.Name, project.Name, clientName) && !taken(project.Id, t.Id)).OrderBy(t => t.Name).ToArray();
                    var showProject = !taken(project.Id, null);
                    // A project whose own row is taken still appears when it has matching tasks.
                    // Only its task rows are listed then.
                    if (!(any(project.Name, clientName) && showProject) && tasks.Length == 0) continue;
                    if (showProject)
                        inside.Add(new($"{project.Id}", IconRow(Ui.Dot(project.Color, 9), Ui.Text(project.Name)),
                            project.Id == projectId && !taskId.HasValue && !choosingAnew, () => Pick(project.Id, null)));
                    inside.AddRange(tasks.Select(task => new PickerRow($"{task.Id}",
                        Ui.Margin(Ui.Text(task.Name, "secondary"), 25, 0, 0, 0),
                        task.Id == taskId && !choosingAnew, () => Pick(project.Id, task.Id))));
                }
                // A client with no matching rows gets no header.
                if (inside.Count == 0) continue;
                rows.Add(PickerRow.Header($"client:{group.Client?.Id}", group.Client?.Name ?? "No client"));
                rows.AddRange(inside);
            }
            if (onSplit is not null && term.Length == 0)
                rows.Add(new("split", IconRow("IconArrowSplit", Ui.Text("Split time between projects…")),
                    Pick: async () => { picker?.Close(); await onSplit(); }));
            if (owner.Rules.CanCreateProjects)
                rows.Add(new("create", IconRow("IconAdd", Ui.Text(term.Length == 0
                        ? "Create a new project" : $"Create project “{term}”")), Pick: Create));
            return rows;

            async Task Create()
            {
                if (term.Length == 0) throw new InvalidOperationException("Type the new project's name in the search field first.");
                var project = await owner.CreateProjectAsync(term);
                await Pick(project.Id, null);
            }
        }
        picker = new(placeholder, Rows, _ => "No matching projects.");
        // The agents list is loaded only where the agents section can appear: agent logs enabled
        // and not choosing anew.
        if (!choosingAnew && owner.AgentLogsEnabled)
            picker.AttachedToVisualTree += async (_, _) =>
            {
                // A failed load leaves the picker as drawn. It redraws only at the empty term,
                // since the agents section appears only there.
                try { await owner.Splits.LoadNowAsync(); } catch { return; }
                if (picker.Search.Text is null or "") picker.Render();
            };
        return picker;
    }

    /// <summary>Projects agents worked in recently that are not archived, each paired with its task when that task is still open and belongs to the project. Pairings [taken] reports as already present are left out.</summary>
    internal static List<(ProjectResponse Project, TaskResponse? Task)> AgentsNow(MainWindow owner, Func<Guid?, Guid?, bool> taken)
    {
        var catalog = owner.Catalog;
        var rows = new List<(ProjectResponse, TaskResponse?)>();
        foreach (var placement in owner.Splits.AgentsNow())
        {
            var project = catalog.Project(placement.ProjectId);
            if (project is not { ArchivedAt: null }) continue;
            // A task that is done or belongs to another project is dropped, and the project is
            // offered on its own.
            var task = catalog.Task(placement.TaskId) is { IsDone: false } t && t.ProjectId == project.Id ? t : null;
            if (!taken(project.Id, task?.Id)) rows.Add((project, task));
        }
        return rows;
    }

    /// <summary>One picker row's content: a fixed-width icon column, then the text, both centered vertically, so rows whose icons differ still align.</summary>
    internal static Control IconRow(Control icon, Control text, bool secondary = false)
    {
        var box = new Border { Width = 18, Child = icon };
        icon.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        text.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return Ui.Columns("Auto,*", 7, box, text);
    }

    /// <summary>
    /// The secondary flag tints the named icon. The control overload does nothing with it.
    /// </summary>
    internal static Control IconRow(string icon, Control text, bool secondary = false) => IconRow(Ui.Icon(icon, secondary ? "secondary" : "", "small"), text, secondary);
}
