using System;
using System.Collections.Generic;
using System.Linq;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>What the workspace requires of an entry, and what a member may change about one.</summary>
public sealed class EntryRules(WorkspaceSettingsResponse settings, bool isAdmin)
{
    public WorkspaceSettingsResponse Settings { get; } = settings;
    public bool IsAdmin { get; } = isAdmin;

    public bool CanCreateProjects => IsAdmin || !Settings.OnlyAdminsCreateProjects;
    public bool CanCreateTags => IsAdmin || !Settings.OnlyAdminsCreateTags;

    /// <summary>
    /// A task is required only when the project has at least one open task. A project whose tasks
    /// are all done, or that has none, never requires one.
    /// </summary>
    public bool RequiresTask(ProjectResponse? project) => Settings.RequireTask && project is not null && project.Tasks.Any(t => !t.IsDone);

    /// <summary>What a save is missing under the workspace's requirements.</summary>
    public IReadOnlyList<(string What, string Message)> Missing(
        string description, Guid? projectId, Guid? taskId, Guid[] tagIds, bool isSplit, ProjectResponse? project, bool describesParts = false)
    {
        var problems = new List<(string, string)>();
        // When every share is described the entry itself is allowed to be empty.
        if (Settings.RequireDescription && !describesParts && string.IsNullOrWhiteSpace(description))
            problems.Add(("description", DescriptionRequired));
        // A split entry's project and task are checked per row in MissingInParts, so the
        // entry-level checks skip them.
        if (!isSplit && Settings.RequireProject && projectId is null)
            problems.Add(("projectId", "A project is required in this workspace."));
        if (!isSplit && taskId is null && projectId is not null && RequiresTask(project))
            problems.Add(("taskId", "A task is required on this project."));
        // The tag rule applies to split and flat entries alike.
        if (Settings.RequireTag && tagIds.Length == 0)
            problems.Add(("tagIds", "At least one tag is required in this workspace."));
        return problems;
    }

    /// <summary>The rows whose own share of a split entry is missing something, keyed by row order.</summary>
    public Dictionary<int, string> MissingInParts(IReadOnlyList<SplitPart> parts, Catalog catalog)
    {
        var problems = new Dictionary<int, string>();
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Each row gets at most one message. The checks run in order, project before task
            // before description, and the first failure wins.
            if (Settings.RequireProject && part.ProjectId is null) { problems[i] = "A project is required in this workspace."; continue; }
            if (part.TaskId is null && part.ProjectId is not null && RequiresTask(catalog.Project(part.ProjectId)))
            { problems[i] = "A task is required on this project."; continue; }
            // A row's description is checked only when it carries one. A null description means
            // the row isn't described, and it passes.
            if (Settings.RequireDescription && part.Description is { } text && string.IsNullOrWhiteSpace(text))
                problems[i] = DescriptionRequired;
        }
        return problems;
    }

    /// <summary>
    /// Callers compare row messages against this text to tell a missing description from the other
    /// problems, so changing the wording here changes both.
    /// </summary>
    public const string DescriptionRequired = "A description is required in this workspace.";

    /// <summary>Where saving is open from. <c>null</c> for an admin, who is never locked out.</summary>
    public DateOnly? FirstOpenDay => IsAdmin ? null : Settings.LockedBefore;

    /// <summary>Whether an entry on this day can still be saved.</summary>
    public bool IsLocked(DateOnly day) => FirstOpenDay is { } first && day < first;

    /// <summary>
    /// Reads the workspace's lock day directly, not FirstOpenDay, so an admin is also shown the
    /// text. It is empty when nothing is locked.
    /// </summary>
    public string LockMessage(UserTime time) => Settings.LockedBefore is { } day
        ? $"Time before {time.LongDay(day)} is locked. Ask an admin to change it."
        : "";
}
