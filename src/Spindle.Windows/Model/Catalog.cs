using System;
using System.Collections.Generic;
using System.Linq;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>Projects, clients and tags, indexed by id.</summary>
public sealed class Catalog
{
    /// <summary>The palette new projects take their colours from.</summary>
    public static readonly string[] Colors =
    {
        "#0B83D9", "#9E5BD9", "#D94182", "#E36A00", "#BF7000", "#2DA608", "#06A893", "#C9806B",
        "#465BB3", "#990099", "#C7AF14", "#566614", "#D92B2B", "#525266", "#991102",
    };

    public static Catalog Empty { get; } = new([], [], []);

    private readonly Dictionary<Guid, ProjectResponse> projectsById;
    private readonly Dictionary<Guid, TaskResponse> tasksById;
    private readonly Dictionary<Guid, ClientResponse> clientsById;
    private readonly Dictionary<Guid, TagResponse> tagsById;

    public Catalog(ProjectResponse[] projects, ClientResponse[] clients, TagResponse[] tags)
    {
        // The arrays are kept as passed, but the lookups are built once here and won't follow
        // later changes to them.
        Projects = projects;
        Clients = clients;
        Tags = tags;
        // GroupBy then First keeps the first item for each id, so duplicate ids don't make
        // ToDictionary throw.
        projectsById = projects.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        // Tasks from every project share one index, so a task id resolves without knowing its
        // project.
        tasksById = projects.SelectMany(p => p.Tasks).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        clientsById = clients.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        tagsById = tags.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
    }

    public ProjectResponse[] Projects { get; }
    public ClientResponse[] Clients { get; }
    public TagResponse[] Tags { get; }

    /// <summary>
    /// A null id returns null without a lookup, as do ids not in the catalog.
    /// </summary>
    public ProjectResponse? Project(Guid? id) => id is { } key && projectsById.TryGetValue(key, out var p) ? p : null;
    public TaskResponse? Task(Guid? id) => id is { } key && tasksById.TryGetValue(key, out var t) ? t : null;
    public ClientResponse? Client(Guid? id) => id is { } key && clientsById.TryGetValue(key, out var c) ? c : null;
    public TagResponse? Tag(Guid id) => tagsById.GetValueOrDefault(id);

    /// <summary>
    /// Sorted again on every read; cache the result when it is used in a loop.
    /// </summary>
    public TagResponse[] SortedTags => Tags.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();

    /// <summary>Projects without a client first, then the clients' projects by client name.</summary>
    public ProjectGroup[] ProjectGroups(Guid? keeping = null) =>
        Projects
            .Where(p => p.ArchivedAt is null || p.Id == keeping)
            .GroupBy(p => p.ClientId)
            .Select(g => new ProjectGroup(Client(g.Key), [.. g.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)]))
            .OrderBy(g => g.Client is null ? 0 : 1)
            .ThenBy(g => g.Client?.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>A part's name read against the catalog.</summary>
    public string Name(SplitPart part)
    {
        var project = Project(part.ProjectId);
        if (project is null) return "No project";
        // The task is looked up by its id alone and is only shown when the part has a known
        // project.
        var task = Task(part.TaskId);
        return task is null ? project.Name : $"{project.Name} · {task.Name}";
    }

    /// <summary>&quot;Design 60%, Support 40%&quot; — each part's name with its percentage.</summary>
    public string Describe(IEnumerable<SplitPart> parts) => string.Join(", ", parts.Select(p => $"{Name(p)} {p.Percent}%"));

    /// <summary>The project colour for a part, if it has one.</summary>
    public string? ColorOf(SplitPart part) => Project(part.ProjectId)?.Color;

    /// <summary>The next swatch a new project should take.</summary>
    public string NextColor => Colors[Projects.Length % Colors.Length];
}

/// <summary>A section of the project list.</summary>
public sealed record ProjectGroup(ClientResponse? Client, ProjectResponse[] Projects);
