using Spindle.Activity;
using Spindle.Platform;
using Spindle.Windows.Desktop;
using Spindle.Core;
using Spindle.Windows.Views;

namespace Spindle.Windows.Model;

/// <summary>Matches agent activity read from the logs against the workspace's repository links and time entries,
/// and turns it into split suggestions, drift offers and untracked blocks.</summary>
public sealed class SplitAdvisor
{
	/// <summary>
	/// Lookback for AgentsNow. LoadNowAsync reads both days the window touches, so at 00:05 the
	/// previous day is read too.
	/// </summary>
	public static readonly TimeSpan AgentsNowWindow = TimeSpan.FromMinutes(15);
	/// <summary>
	/// StartEarlier offers nothing for a timer started this long ago or more.
	/// </summary>
	public static readonly TimeSpan EarlierStartWindow = TimeSpan.FromMinutes(10);
	/// <summary>
	/// The target for time with no project and no repository.
	/// </summary>
	public static readonly Spindle.Activity.SplitTarget NoProject = new(null, null);
	/// <summary>
	/// Only today is reread. Other days are read once per session, or until ForgetActivity or
	/// Clear.
	/// </summary>
	private static readonly TimeSpan TodayRereadAfter = TimeSpan.FromMinutes(3);
	private readonly MainWindow owner;
	/// <summary>
	/// Choices not yet confirmed by the server, keyed by repository identity. Only the latest per
	/// repository is kept, and Absorb reapplies them over the server's links.
	/// </summary>
	private readonly Dictionary<string, (Spindle.Activity.AgentRepository Repository, RepositoryChoice Choice)> unsent = new();
	/// <summary>
	/// Names of repositories with links, for when no reading mentions them.
	/// </summary>
	private readonly Dictionary<string, string?> names = new();
	/// <summary>One reading per day wanted, with when it was taken, so moving between days is served from memory.
	/// Today is read again after three minutes.</summary>
	private readonly Dictionary<DateOnly, (ActivitySnapshot Snapshot, DateTimeOffset ReadAt)> days = new();
	/// <summary>
	/// A repository is in at most one of chosen and noProject. Rules are kept only alongside a
	/// chosen project.
	/// </summary>
	private readonly Dictionary<string, Guid> chosen = new();
	private readonly Dictionary<string, IReadOnlyList<BranchRule>> rules = new();
	private readonly HashSet<string> noProject = [];
	/// <summary>
	/// Entry ids whose split suggestions and drifts are not offered.
	/// </summary>
	private readonly HashSet<Guid> dismissed = [];
	/// <summary>
	/// The workspace whose links were last loaded. Null or a different workspace makes LoadAsync
	/// load them again.
	/// </summary>
	private Guid? linksWorkspace;
	/// <summary>
	/// Projects learned from entries and readings, cached against Revision. Any Revision change
	/// makes Links learn again.
	/// </summary>
	private (int Revision, Dictionary<string, Guid> Projects)? learned;
	private const int StatementLimit = 20;
	/// <summary>
	/// The clock used by LoadNowAsync, AgentsNow and StartEarlier. Other members read
	/// DateTimeOffset.UtcNow directly.
	/// </summary>
	internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
	/// <summary>
	/// Running entries started before this time are stated from now rather than from their start.
	/// </summary>
	public DateTimeOffset Launched { get; set; } = DateTimeOffset.UtcNow;

	public SplitAdvisor(MainWindow owner) => this.owner = owner;

	/// <summary>A counter that advances whenever what this object reports may have changed.</summary>
	public int Revision { get; private set; }

	/// <summary>Fired after <see cref="Revision"/> advances.</summary>
	public event Action? Changed;

	/// <summary>Whether agent logs are being read.</summary>
	private bool Enabled => owner.AgentLogsEnabled;

	/// <summary>Discards all of it, for when the signed-in account changes.</summary>
	public void Clear()
	{
		days.Clear();
		chosen.Clear();
		rules.Clear();
		noProject.Clear();
		unsent.Clear();
		names.Clear();
		dismissed.Clear();
		linksWorkspace = null;
		learned = null;
		Revision++;
		Changed?.Invoke();
	}

	/// <summary>Discards everything that was read from the logs while keeping the workspace's repository links.</summary>
	public void ForgetActivity()
	{
		days.Clear();
		// The learned projects come from the readings, so they go too.
		learned = null;
		Revision++;
		Changed?.Invoke();
	}

	/// <summary>Reloads the links and dismissals when the workspace has changed, then reads each wanted day that is
	/// not read yet, reading today again once its reading is a few minutes old.</summary>
	public async Task LoadAsync(IEnumerable<DateOnly> wanted)
	{
		// When disabled or signed out, nothing is read and Revision doesn't move.
		if (!Enabled || owner.Api is not { } api) return;

		var changed = false;
		if (linksWorkspace != owner.WorkspaceId)
		{
			// Set before the reads, so a failed load is not retried on every pass.
			// ReloadLinksAsync or a workspace change asks again.
			linksWorkspace = owner.WorkspaceId;
			try
			{
				var links = await api.GetRepositoryLinksAsync();
				// The links endpoint can return other workspaces' links, so only this workspace's
				// are kept.
				Absorb([.. links.Where(l => l.WorkspaceId == owner.WorkspaceId)]);
				foreach (var entryId in await api.GetSplitSuggestionDismissalsAsync())
					dismissed.Add(entryId);
				// Choices made before the links were read are sent once the read has succeeded.
				await SendUnsentAsync();
			}
			catch (Exception)
			{
				// Left as it is; a later reload asks again.
			}
			// Set even when the load failed, so listeners still refresh.
			changed = true;
		}

		var today = owner.Time.Today();
		foreach (var day in wanted.Distinct())
		{
			// A cached day is reused unless it is today and its reading is three or more minutes
			// old. This uses UtcNow, not Now.
			if (days.TryGetValue(day, out var cached) && (day != today || DateTimeOffset.UtcNow - cached.ReadAt < TodayRereadAfter))
				continue;
			// A failed read is recorded as empty so it is not retried on every pass.
			try
			{
				// Each day spans local midnight to the next local midnight, as UserTime computes
				// them.
				days[day] = (await owner.Activity.ReadAsync(owner.Time.StartOf(day), owner.Time.StartOf(day.AddDays(1))), DateTimeOffset.UtcNow);
				changed = true;
			}
			catch (Exception)
			{
				// An empty fallback doesn't set changed, so a failed read alone doesn't advance
				// Revision.
				days[day] = (ActivitySnapshot.Empty, DateTimeOffset.UtcNow);
			}
		}
		if (changed) { Revision++; Changed?.Invoke(); }
	}

	/// <summary>Reads the days that the window of <see cref="AgentsNow"/> touches.</summary>
	public Task LoadNowAsync()
	{
		var now = Now();
		return LoadAsync(new[] { owner.Time.Day(now - AgentsNowWindow), owner.Time.Day(now) }.Distinct());
	}

	/// <summary>The reading of a day, or null if it has not been read.</summary>
	public ActivitySnapshot? Day(DateOnly day) => days.TryGetValue(day, out var cached) ? cached.Snapshot : null;

	/// <summary>The days the entries start and stop on, within the fortnight before today.</summary>
	public IEnumerable<DateOnly> DaysOf(IEnumerable<TimeEntryResponse> entries)
	{
		var time = owner.Time;
		var since = time.Today().AddDays(-14);
		// A running entry counts as ending now. Days more than 14 days before today are dropped.
		return entries.SelectMany(e => new[] { time.Day(e.Start), time.Day(e.Stop ?? DateTimeOffset.UtcNow) })
			.Where(d => d >= since).Distinct();
	}

	public bool IsDismissed(Guid entryId) => dismissed.Contains(entryId);

	/// <summary>The branch rules chosen for a repository.</summary>
	public IReadOnlyList<BranchRule> Rules(Spindle.Activity.AgentRepository repository) =>
		rules.GetValueOrDefault(repository.Identity) ?? Array.Empty<BranchRule>();

	/// <summary>The project a repository routes to: the chosen one, otherwise the learned one, and none where no
	/// project was chosen on purpose.</summary>
	public Guid? ProjectOf(Spindle.Activity.AgentRepository repository) =>
		IsNoProject(repository) ? null : Chosen(repository) ?? Matcher()(repository);

	public bool IsNoProject(Spindle.Activity.AgentRepository repository) => noProject.Contains(repository.Identity);

	/// <summary>What has been chosen for a repository.</summary>
	public RepositoryChoice ChoiceOf(Spindle.Activity.AgentRepository repository)
	{
		// Chosen "no project" is None. Neither chosen nor none is Forgotten, even when a project
		// is learned.
		if (IsNoProject(repository)) return RepositoryChoice.None;
		return Chosen(repository) is { } project
			? new RepositoryChoice(project, false, Rules(repository))
			: RepositoryChoice.Forgotten;
	}

	/// <summary>Every repository with a choice, linked to a project that still exists or to none, by name.</summary>
	public List<LinkedRepository> Linked() =>
		chosen.Where(c => owner.Catalog.Project(c.Value) is not null)
			.Select(c => new LinkedRepository(Repository(c.Key), c.Value,
				rules.GetValueOrDefault(c.Key) ?? Array.Empty<BranchRule>()))
			.Concat(noProject.Select(identity => new LinkedRepository(Repository(identity), null, Array.Empty<BranchRule>())))
			.OrderBy(l => l.Repository.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

	/// <summary>The repository with this identity as the readings know it, otherwise by its remembered name or the
	/// last part of its identity.</summary>
	public Spindle.Activity.AgentRepository Repository(string identity) =>
		days.Values.SelectMany(d => d.Snapshot.Attention).Select(a => a.Repository).FirstOrDefault(r => r?.Identity == identity)
		?? new Spindle.Activity.AgentRepository(identity, names.GetValueOrDefault(identity) ?? identity.Split('/').Last());

	/// <summary>The branches agents worked on in a repository, most worked on first.</summary>
	public List<string> Branches(Spindle.Activity.AgentRepository repository)
	{
		var durations = new Dictionary<string, long>();
		// Distinct drops segments repeated across the days' readings.
		foreach (var segment in days.Values.SelectMany(d => d.Snapshot.Attention).Distinct()
			.Where(a => a.Repository?.Identity == repository.Identity))
		{
			// A segment's whole duration goes to each of its branches. Ties are ordered by name,
			// so the list is stable.
			foreach (var branch in segment.Branches)
				durations[branch] = durations.GetValueOrDefault(branch) + segment.Duration;
		}
		return [.. durations.OrderByDescending(s => s.Value).ThenBy(s => s.Key, StringComparer.Ordinal).Select(s => s.Key)];
	}

	/// <summary>The suggestion for an entry that is not split, or null if there is none.</summary>
	public SplitSuggestion? Suggestion(TimeEntryResponse entry)
	{
		// Split entries get drifts instead of suggestions. A running entry is measured to now.
		if (!Enabled || EntryParts.IsSplit(entry) || dismissed.Contains(entry.Id)) return null;
		return Suggestion(entry.Start, entry.Stop ?? DateTimeOffset.UtcNow, entry.ProjectId);
	}

	public SplitSuggestion? Suggestion(DateTimeOffset start, DateTimeOffset end, Guid? projectId)
	{
		if (!Enabled) return null;
		var time = owner.Time;
		var first = time.Day(start);
		var last = time.Day(end);

		// Reading may still be outstanding, and that is not the same as there having been no agent.
		var segments = new List<AttentionSegment>();
		// An entry crossing midnight needs every day it touches read; one unread day gives null.
		for (var day = first; day <= last; day = day.AddDays(1))
		{
			if (!days.TryGetValue(day, out var cached)) return null;
			segments.AddRange(cached.Snapshot.Attention);
		}

		var projects = Linkable();
		var links = Links();
		return Activity.SplitSuggestion.Suggest(
			start.ToUnixTimeMilliseconds(), end.ToUnixTimeMilliseconds(),
			[.. segments.Distinct()], projectId, segment => links.Place(segment, projects));
	}

	/// <summary>The projects repositories can be placed in: every project that is not archived.</summary>
	private Activity.LinkableProject[] Linkable() => [.. owner.Catalog.Projects
		.Where(p => p.ArchivedAt == null).Select(p => new Activity.LinkableProject(p.Id, p.Name))];

	private Activity.RepositoryLinks Links()
	{
		// Learns again only when Revision has moved since the last learn. It uses every entry and
		// every read day.
		if (learned is not { } cached || cached.Revision != Revision)
			learned = (Revision, Activity.RepositoryLinks.Learn(
				[.. owner.Entries.Select(e => new Activity.RepositoryLinks.Entry(
					e.Start.ToUnixTimeMilliseconds(), e.Stop?.ToUnixTimeMilliseconds(), e.ProjectId, EntryParts.IsSplit(e)))],
				[.. days.Values.SelectMany(d => d.Snapshot.Attention).Distinct()],
				DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
		return new Activity.RepositoryLinks(chosen, learned.Value.Projects, rules, noProject);
	}

	/// <summary>
	/// For example "&lt;project&gt;//50,&lt;project&gt;/&lt;task&gt;/50". A null id writes as
	/// empty. Parts in another order give a different key.
	/// </summary>
	public static string PartsKey(IEnumerable<SplitPart> parts) =>
		string.Join(',', parts.Select(p => $"{p.ProjectId}/{p.TaskId}/{p.Percent}"));

	/// <summary>This device's record of a split entry's parts and since when they were agreed. A running entry
	/// without one gets one, from its start if it started since launch and otherwise from now; a stopped entry
	/// without one has none.</summary>
	public SplitStatement? Statement(TimeEntryResponse entry, DateTimeOffset now)
	{
		var parts = PartsKey(EntryParts.Parts(entry));
		var statements = owner.Preferences.SplitStatements;
		// A record with the same parts is kept as it is, whatever its age.
		if (statements.TryGetValue(entry.Id, out var known) && known.Parts == parts) return known;
		// A stopped entry whose parts changed, or that was never stated, gets no statement and so
		// no drift.
		if (entry.Stop is not null) return null;

		// A running entry's changed parts, or an entry started before launch, count from now.
		// Otherwise they count from its start. Started 09:00, launched 09:30, now 09:45: since is
		// 09:45.
		var since = statements.ContainsKey(entry.Id) || entry.Start < Launched ? now : entry.Start;
		// Clamped to [Start, now], so a statement never precedes its entry or lies in the future.
		var statement = new SplitStatement(parts, since < entry.Start ? entry.Start : since > now ? now : since, false, false);
		State(entry.Id, statement);
		return statement;
	}

	/// <summary>Saves a statement, keeping only the most recent ones.</summary>
	public void State(Guid entryId, SplitStatement statement)
	{
		var all = new Dictionary<Guid, SplitStatement>(owner.Preferences.SplitStatements) { [entryId] = statement };
		// Keeps the 20 statements with the latest At. An evicted running entry is stated again
		// from now the next time it is read.
		owner.SaveSplitStatements(new SplitStatements([.. all.OrderByDescending(s => s.Value.At).Take(StatementLimit)]));
	}

	/// <summary>Records that the offer has been notified.</summary>
	public void MarkNotified(DriftOffer offer) => Mark(offer, s => s with { Notified = true });

	/// <summary>Records that the offer has been answered.</summary>
	public void Answer(DriftOffer offer)
	{
		// Only an answer advances Revision; being notified doesn't change what is offered.
		Mark(offer, s => s with { Answered = true });
		Revision++;
		Changed?.Invoke();
	}

	/// <summary>Applies a change to the entry's statement, if it still has the parts the offer was made for.</summary>
	private void Mark(DriftOffer offer, Func<SplitStatement, SplitStatement> change)
	{
		// If the entry's parts changed since the offer, the mark is dropped, so the new statement
		// keeps its own flags.
		if (owner.Preferences.SplitStatements.TryGetValue(offer.Entry.Id, out var statement) && statement.Parts == offer.Statement)
			State(offer.Entry.Id, change(statement));
	}

	/// <summary>The drift of a split entry away from its parts since they were agreed, or null.</summary>
	public DriftOffer? Drift(TimeEntryResponse entry, DateTimeOffset? at = null)
	{
		var now = at ?? DateTimeOffset.UtcNow;
		if (!Enabled || !EntryParts.IsSplit(entry) || dismissed.Contains(entry.Id)) return null;
		// An answered statement, or none at all, means no drift is offered.
		if (Statement(entry, now) is not { Answered: false } statement) return null;
		var until = entry.Stop ?? now;

		var segments = new List<AttentionSegment>();
		for (var day = owner.Time.Day(entry.Start); day <= owner.Time.Day(until); day = day.AddDays(1))
		{
			if (!days.TryGetValue(day, out var cached)) return null;
			segments.AddRange(cached.Snapshot.Attention);
		}

		var projects = Linkable();
		var links = Links();
		// Parts without a project are left out of the drift check.
		var drift = Activity.SplitDrift.Detect(
			[.. EntryParts.Parts(entry).Where(p => p.ProjectId is not null).Select(p => p.ProjectId!.Value)],
			entry.Start.ToUnixTimeMilliseconds(), statement.At.ToUnixTimeMilliseconds(), until.ToUnixTimeMilliseconds(),
			[.. segments.Distinct()], segment => links.Place(segment, projects));
		return drift is null ? null : new DriftOffer(entry, drift, statement.Parts);
	}

	/// <summary>The parts that replace this entry's from the drift on.</summary>
	public SplitPart[] Continuing(TimeEntryResponse entry, Activity.SplitDrift drift)
	{
		// Parts that continue keep their task and billability.
		var parts = EntryParts.Parts(entry);
		List<Guid?> projects = [.. parts.Select(p => p.ProjectId)];
		var continuing = drift.ContinuingProjects(projects);
		var percents = drift.ContinuingPercents(projects, [.. parts.Select(p => p.Percent)]);
		var described = Spindle.Core.SplitMath.DescribesParts(entry);
		// A project joining the drift gets no task and its catalogue billability. It gets an empty
		// description when the entry describes its parts, else null. Its percent comes from the
		// drift.
		return [.. continuing.Select((id, i) => (parts.FirstOrDefault(p => p.ProjectId == id) ?? new SplitPart(
			id, null, owner.Catalog.Project(id!.Value)?.IsBillable ?? false, 0, described ? "" : null)) with { Percent = percents[i] })];
	}

	/// <summary>Ends the entry where the drift began and continues from there on the continuing parts.</summary>
	public async Task<SplitTaken> EndAndContinueAsync(TimeEntryResponse entry, Activity.SplitDrift drift)
	{
		var at = DateTimeOffset.FromUnixTimeMilliseconds(drift.At);
		var parts = Continuing(entry, drift);
		var described = Spindle.Core.SplitMath.DescribesParts(entry);
		// The first part with the largest percent leads the new entry.
		var main = parts.First(p => p.Percent == parts.Max(q => q.Percent));

		// The id is made first so the statement and the undo record can name it.
		var next = Guid.NewGuid();
		// A single described part keeps its own description as the entry's.
		var description = parts.Length == 1 && described ? parts[0].Description?.Trim() ?? "" : entry.Description;
		await owner.MutateAsync(async () =>
		{
			// The original ends where the drift began.
			await owner.UpdateEntryAsync(entry, EntryParts.Request(entry) with { Stop = at });
			// The new entry takes the original's stop. A running original is continued by a
			// running entry; a stopped one by an entry from the drift to its stop.
			await owner.CreateEntryAsync(new CreateTimeEntryRequest
			{
				Id = next, Description = description,
				ProjectId = main.ProjectId, TaskId = main.TaskId, TagIds = entry.TagIds,
				IsBillable = main.IsBillable, Start = at, Stop = entry.Stop,
				Shares = parts.Length > 1 ? [.. parts.Select(p => p.Request())] : null,
				DescribeParts = parts.Length > 1 && described ? true : null
			});
		});

		// The new running entry's parts count as agreed from the time it starts.
		if (EntryParts.IsRunning(entry)) State(next, new SplitStatement(PartsKey(parts), at, false, false));

		var title = drift.Joined is { } joined ? $"Added {owner.Catalog.Project(joined)?.Name ?? "the project"} from {owner.Time.Clock(at)}" : $"Split ended at {owner.Time.Clock(at)}";
		// Undo deletes the new entry and restores the original in full.
		return new SplitTaken(title, new SavedChange(entry, [next]));
	}

	/// <summary>The label for acting on a drift.</summary>
	public string Title(Activity.SplitDrift drift) => drift.Joined is { } joined
		? $"Add {owner.Catalog.Project(joined)?.Name ?? "project"} from {Clock(drift.At)}"
		: $"End split at {Clock(drift.At)}";

	/// <summary>The heading describing what was found.</summary>
	public string Headline(Activity.SplitDrift drift) => drift.Joined is { } joined
		? $"Agents have been in {owner.Catalog.Project(joined)?.Name ?? "another project"} since {Clock(drift.At)}"
		: $"{Names(drift.Quiet)} {(drift.Quiet.Count == 1 ? "has" : "have")} been quiet since {Clock(drift.At)}";

	public string Question(DriftOffer offer) => offer.Drift.Joined is { } joined
		? $"Add {owner.Catalog.Project(joined)?.Name ?? "the project"} to the split from then?"
		: $"End the split then and continue on {Names(EntryParts.Parts(offer.Entry).Where(p => p.ProjectId is { } id && !offer.Drift.Quiet.Contains(id)).Select(p => p.ProjectId!.Value).ToList())}?";

	private string Clock(long at) => owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(at));

	/// <summary>
	/// Joins names as "A", "A and B" or "A, B and C". No projects gives "".
	/// </summary>
	private string Names(IReadOnlyList<Guid> projects)
	{
		var names = projects.Select(id => owner.Catalog.Project(id)?.Name ?? "a project").ToList();
		return names.Count <= 1 ? names.FirstOrDefault() ?? ""
			: string.Join(", ", names[..^1]) + " and " + names[^1];
	}

	/// <summary>The suggestion as parts and stretches, or null while any part has no project.</summary>
	/// <remarks>The tracked project keeps the given task and billability; other projects take a rule's task and
	/// their own billability.</remarks>
	public SplitTake? Take(Activity.SplitSuggestion suggestion, Guid? taskId = null, bool? billable = null, Guid? trackedProject = null)
	{
		// Every part needs a project before the suggestion can be taken.
		if (suggestion.Parts.Any(p => p.Target.ProjectId is null)) return null;

		SplitPart? Part(Activity.SplitSuggestionPart p)
		{
			var id = p.Target.ProjectId!.Value;
			var tracked = id == trackedProject;
			// Only the tracked project keeps the given task and billability. Other projects take a
			// rule's task, and their catalogue billability or false.
			var task = (tracked && taskId is not null) ? taskId : RuleTask(p);
			return new SplitPart(id, task, tracked && billable is { } b ? b : owner.Catalog.Project(id)?.IsBillable ?? false, p.Percent);
		}

		var parts = suggestion.Parts.Select(Part).ToArray();
		var stretches = suggestion.Stretches?.Select(s =>
			(s.Target.ProjectId ?? Guid.Empty, DateTimeOffset.FromUnixTimeMilliseconds(s.Start))).ToArray();
		// A stretch with no project is marked Guid.Empty and then drops all stretches, leaving
		// only the parts.
		return new SplitTake(parts, stretches is { } t && t.Any(s => s.Item1 == Guid.Empty) ? null : stretches);
	}

	/// <summary>The task a part's rule names, if it is open and belongs to the part's project.</summary>
	private Guid? RuleTask(Spindle.Activity.SplitSuggestionPart? part) =>
		part?.TaskId is { } id && owner.Catalog.Task(id) is { IsDone: false } t && t.ProjectId == part.Target.ProjectId
			? id : null;

	/// <summary>Opens the entry in the editor with its suggestion filled in.</summary>
	public Task ReviewAsync(TimeEntryResponse entry)
	{
		var suggestion = Suggestion(entry);
		var take = suggestion is null ? null : Take(suggestion, entry.TaskId, entry.IsBillable, entry.ProjectId);
		// The editor gets either stretches or parts, never both. Stretches win when present.
		return owner.EditAsync(entry, null, null, false, new EditorStart(Parts: take?.Stretches is null ? take?.Parts : null, Stretches: take?.Stretches));
	}

	/// <summary>Applies the suggestion: a switch for a running entry with two stretches, one entry per stretch for a
	/// stopped one, and otherwise the parts as shares of the entry.</summary>
	public async Task<SplitTaken> ApplyAsync(TimeEntryResponse entry, Activity.SplitSuggestion suggestion)
	{
		var take = Take(suggestion, entry.TaskId, entry.IsBillable, entry.ProjectId) ?? throw new InvalidOperationException("Choose a project for each repository first.");
		var catalog = owner.Catalog;

		// The entry's task on its own project, otherwise a rule's task for that project.
		Guid? TaskOn(Guid id) => (id == entry.ProjectId ? entry.TaskId : null)
			?? RuleTask(suggestion.Parts.FirstOrDefault(p => p.Target.ProjectId == id));

		// Two stretches on a running entry end it at the switch and start a new one.
		var stretches = take.Stretches;
		// Only a running entry with exactly two stretches switches. A running entry with more
		// stretches falls through to shares.
		if (stretches is { Length: 2 } && EntryParts.IsRunning(entry))
		{
			var (to, at) = stretches[1];
			var next = Guid.NewGuid();
			await owner.MutateAsync(async () =>
			{
				// The running entry stops at the second stretch's start.
				await owner.UpdateEntryAsync(entry, EntryParts.Request(entry) with { Stop = at });
				// The new entry has no stop, so the timer keeps running on the second project.
				await owner.CreateEntryAsync(new CreateTimeEntryRequest
				{
					Id = next, Description = entry.Description,
					ProjectId = to, TaskId = TaskOn(to), TagIds = entry.TagIds,
					IsBillable = catalog.Project(to)?.IsBillable ?? false,
					Start = at
				});
			});
			return new SplitTaken($"Switched to {catalog.Project(to)?.Name ?? "the other project"}", new SavedChange(entry, [next]));
		}

		// A stopped entry is cut at each stretch: new entries for all but the last, which the entry itself becomes.
		if (stretches is { Length: > 1 } && entry.Stop is { } stop)
		{
			// Ids are made first so the undo record lists exactly the entries created.
			var added = stretches[..^1].Select(_ => Guid.NewGuid()).ToArray();
			await owner.MutateAsync(async () =>
			{
				for (var index = 0; index < stretches.Length - 1; index++)
				{
					// Stretches A@10:00 (entry from 09:55), B@11:00 and C@12:00, stopped at 12:30:
					// new A 09:55–11:00, new B 11:00–12:00, and the entry becomes C 12:00–12:30.
					var (to, from) = stretches[index];
					await owner.CreateEntryAsync(new CreateTimeEntryRequest
					{
						Id = added[index], Description = entry.Description,
						ProjectId = to, TaskId = TaskOn(to), TagIds = entry.TagIds,
						IsBillable = catalog.Project(to)?.IsBillable ?? false,
						Start = index == 0 ? entry.Start : from,
						Stop = stretches[index + 1].Item2
					});
				}

				var (project, at) = stretches[^1];
				// Empty shares make the remaining entry flat.
				await owner.UpdateEntryAsync(entry, EntryParts.Request(entry) with
				{
					ProjectId = project, TaskId = TaskOn(project), IsBillable = catalog.Project(project)?.IsBillable ?? false,
					Start = at, Stop = stop, Shares = []
				});
			});
			return new SplitTaken($"Split into {stretches.Length} entries", new SavedChange(entry, added));
		}

		var parts = take.Parts;
		// The first part with the largest percent gives the entry's own project, task and
		// billability.
		var main = parts.First(p => p.Percent == parts.Max(q => q.Percent));
		await owner.MutateAsync(async () =>
		{
			await owner.UpdateEntryAsync(entry, EntryParts.Request(entry) with
			{
				ProjectId = main.ProjectId, TaskId = main.TaskId,
				IsBillable = main.IsBillable, Shares = [.. parts.Select(p => p.Request())]
			});
		});
		// Nothing is added, so undo only restores the entry.
		return new SplitTaken("Split saved", new SavedChange(entry, []));
	}

	/// <summary>Removes the entries a change added and restores the entry it changed.</summary>
	public async Task UndoAsync(SavedChange change)
	{
		await owner.MutateAsync(async () =>
		{
			// Computed before the deletes, because it reads the added entries' stops.
			var restoring = change.Restoring(owner.Entries);
			// A snapshot is taken before anything is deleted.
			foreach (var added in owner.Entries.Where(e => change.Added.Contains(e.Id)).ToList())
				await owner.DeleteEntryAsync(added);
			// Restored over the entry as it is now, where it is still there.
			if (change.Before is { } before && restoring is not null)
				await owner.UpdateEntryAsync(owner.Entries.FirstOrDefault(e => e.Id == before.Id) ?? before, restoring);
		});
	}

	/// <summary>Stops suggesting a split for the entry, here and on the server.</summary>
	public async Task DismissAsync(TimeEntryResponse entry)
	{
		// Marked here and refreshed before the server call, so the offer disappears at once and
		// stays hidden if the call fails.
		dismissed.Add(entry.Id);
		Revision++;
		Changed?.Invoke();
		if (owner.Api is { } api)
		{
			try
			{
				await api.DismissSplitSuggestionAsync(entry.WorkspaceId, entry.Id);
			}
			catch (Exception)
			{
				// Kept dismissed here either way.
			}
		}
	}

	/// <summary>A one-line description of a suggestion: its stretches, or its parts by percentage, or by time when
	/// the entry is given.</summary>
	public string Summary(Activity.SplitSuggestion suggestion, TimeEntryResponse? entry = null)
	{
		string Name(Activity.SplitTarget target) => target.ProjectId is { } id
			? owner.Catalog.Project(id)?.Name ?? "a project"
			: target.Repository?.Name ?? "a repository";

		var stretches = suggestion.Stretches;
		// Each later stretch's start closes the one before it: A@9, B@10, C@11 reads "A until
		// 10:00, B until 11:00, then C".
		if (stretches is { Count: > 1 })
			return string.Join(", ", stretches.Skip(1).Select((s, i) =>
				$"{Name(stretches[i].Target)} until {owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(s.Start))}"))
				+ ", then " + Name(stretches[^1].Target);

		if (entry is null)
			return string.Join(" · ", suggestion.Parts.Select(p => $"{Name(p.Target)} {p.Percent}%"));

		// With an entry, each part is shown as time rather than as a percentage.
		var seconds = PartSeconds(suggestion, entry);
		return string.Join(" · ", suggestion.Parts.Select((p, i) => $"{Name(p.Target)} {Durations.ShortClock(seconds[i])}"));
	}

	/// <summary>The whole minutes, in seconds, each part of a suggestion is worth over the entry.</summary>
	public static long[] PartSeconds(Activity.SplitSuggestion suggestion, TimeEntryResponse entry, DateTimeOffset? now = null)
	{
		var end = entry.Stop ?? now ?? DateTimeOffset.UtcNow;
		// The span is rounded to whole minutes and clamped at zero before being divided by
		// percent, so each part is whole minutes.
		var minutes = SplitMath.Allocate((long)Math.Round(Math.Max(0, (end - entry.Start).TotalSeconds) / 60), [.. suggestion.Parts.Select(p => p.Percent)]);
		return [.. minutes.Select(m => m * 60)];
	}

	/// <summary>The label for applying a suggestion.</summary>
	public string Title(Activity.SplitSuggestion suggestion) => suggestion.Stretches is { } stretches
		? stretches.Count == 2
			? $"Split at {owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(stretches[1].Start))}"
			: $"Split into {stretches.Count} entries"
		: "Split";

	public Task LinkAsync(Spindle.Activity.AgentRepository repository, Guid projectId) => LinkAsync(repository, projectId, null);

	public Task LinkAsync(Spindle.Activity.AgentRepository repository, Guid projectId, IReadOnlyList<BranchRule>? branchRules) =>
		ChooseAsync(repository, new RepositoryChoice(projectId, false, branchRules));

	public Task UnlinkAsync(Spindle.Activity.AgentRepository repository) => ChooseAsync(repository, RepositoryChoice.None);

	/// <summary>Applies the choice here at once, then queues it and sends it to the server.</summary>
	public async Task ChooseAsync(Spindle.Activity.AgentRepository repository, RepositoryChoice choice)
	{
		// Remembered so Repository can name it when no reading mentions it.
		names[repository.Identity] = repository.Name;
		// Applied locally before sending, so the UI reflects the choice straight away.
		Apply(repository.Identity, choice);
		// Unlinking a link that is still queued keeps that link's rules in the queued request.
		var rules = choice.ProjectId is not null ? choice.Rules
			: unsent.TryGetValue(repository.Identity, out var late) && late.Choice.ProjectId is not null ? late.Choice.Rules
			: null;
		// Replaces any queued choice for the repository, so only the latest is sent.
		unsent[repository.Identity] = (repository, choice with { Rules = rules });
		Revision++;
		Changed?.Invoke();
		// A server refusal is rethrown to the caller. Other failures leave the choice queued.
		await SendAsync(repository.Identity);
	}

	/// <summary>Records a choice in the local copy.</summary>
	private void Apply(string identity, RepositoryChoice choice)
	{
		if (choice.ProjectId is { } project)
		{
			chosen[identity] = project;
			noProject.Remove(identity);
			// Null rules leave any earlier rules for the repository in place.
			if (choice.Rules is { } rules) this.rules[identity] = rules;
			return;
		}
		chosen.Remove(identity);
		rules.Remove(identity);
		// NoProject records "none on purpose". Otherwise the repository is forgotten and may be
		// learned again.
		if (choice.NoProject) noProject.Add(identity);
		else noProject.Remove(identity);
	}

	/// <summary>Reads the links again, if they have been read.</summary>
	public async Task ReloadLinksAsync()
	{
		// Does nothing until links have been loaded once.
		if (linksWorkspace is null) return;
		linksWorkspace = null;
		// Clearing linksWorkspace makes LoadAsync read the links again. No days are asked for.
		await LoadAsync([]);
	}

	/// <summary>Replaces the local copy with the server's links, then applies the choices not sent yet.</summary>
	private void Absorb(IReadOnlyList<RepositoryLinkResponse> links)
	{
		// The local copy is replaced, not merged. A server link without a project means no project
		// on purpose.
		chosen.Clear();
		rules.Clear();
		noProject.Clear();
		foreach (var link in links)
		{
			names[link.Identity] = link.Name;
			if (link.ProjectId is not { } project) { noProject.Add(link.Identity); continue; }
			chosen[link.Identity] = project;
			if (link.BranchRules.Length > 0)
				rules[link.Identity] = [.. link.BranchRules.Select(r => new BranchRule(r.Pattern, r.ProjectId, r.TaskId))];
		}

		// Queued local choices win over what the server returned.
		foreach (var (identity, (_, choice)) in unsent) Apply(identity, choice);
	}

	private async Task SendUnsentAsync()
	{
		// Copied first, because SendAsync removes keys from unsent.
		foreach (var identity in unsent.Keys.ToList())
			await SendAsync(identity);
	}

	private async Task SendAsync(string identity)
	{
		// Disabled or signed out, the choice stays queued.
		if (Enabled && owner.Api is { } api && unsent.TryGetValue(identity, out var pending))
		{
			try
			{
				await api.LinkRepositoryAsync(owner.WorkspaceId, new RepositoryLinkRequest
				{
					Repository = new AgentRepositoryDto { Identity = identity, Name = pending.Repository.Name },
					ProjectId = pending.Choice.ProjectId, NoProject = pending.Choice.NoProject,
					BranchRules = pending.Choice.Rules?.Select(r => new BranchRuleDto { Pattern = r.Pattern, ProjectId = r.ProjectId, TaskId = r.TaskId }).ToArray()
				});
				// Only when nothing newer has been chosen since.
				if (unsent.TryGetValue(identity, out var now) && now == pending) unsent.Remove(identity);
			}
			catch (ApiException)
			{
				// The server refused it, which a retry would not change.
				if (unsent.TryGetValue(identity, out var rejected) && rejected == pending) unsent.Remove(identity);
				// Dropped from the queue before rethrowing, so a refused choice isn't sent again.
				throw;
			}
			catch (Exception)
			{
				// Not sent yet; it stays queued for a later send.
			}
		}
	}

	/// <summary>Where agents have worked in the last quarter hour, most time first.</summary>
	public List<SplitPlacement> AgentsNow(DateTimeOffset? at = null)
	{
		if (!Enabled) return [];
		var now = at ?? Now();
		var since = now - AgentsNowWindow;

		// Reading may still be outstanding, which is the same as the window having nothing in it.
		var time = owner.Time;
		// At most two days: the window's start day and now's day.
		var segments = new[] { time.Day(since), time.Day(now) }.Distinct()
			.SelectMany(d => days.TryGetValue(d, out var cached) ? cached.Snapshot.Attention : []).Distinct().ToList();
		if (segments.Count == 0) return [];

		var placing = Placing();
		var window = new TimeRange(since.ToUnixTimeMilliseconds(), now.ToUnixTimeMilliseconds());
		var seconds = new Dictionary<SplitPlacement, long>();
		foreach (var segment in segments.Where(s => s.Repository is not null))
		{
			// Only the part of a segment inside the window counts. Segments outside it are
			// skipped.
			if (new TimeRange(segment.Start, segment.End).Intersect(window) is not { } clipped || clipped.Duration is 0) continue;
			if (placing(segment) is { } placement) seconds[placement] = seconds.GetValueOrDefault(placement) + clipped.Duration;
		}
		// Ties are ordered by project, so the order is stable.
		return [.. seconds.OrderByDescending(s => s.Value).ThenBy(s => s.Key.ProjectId).Select(s => s.Key)];
	}

	/// <summary>An earlier start for an entry that started in the last ten minutes, where agents were already at work
	/// before it with nothing tracked, or null.</summary>
	public EarlierStart? StartEarlier(TimeEntryResponse running, DateTimeOffset? at = null)
	{
		var now = at ?? Now();
		var time = owner.Time;
		// Only for a running entry under ten minutes old whose start day has been read.
		if (!Enabled || running.Stop is not null || now - running.Start >= EarlierStartWindow
			|| !days.TryGetValue(time.Day(running.Start), out var cached))
			return null;

		var others = owner.Entries.Where(e => e.Id != running.Id).ToList();
		// Not before the last entry that stopped before it, nor before its day.
		var lastStop = others.Where(e => e.Stop is { } stop && stop <= running.Start).Select(e => e.Stop!.Value)
			.DefaultIfEmpty(DateTimeOffset.MinValue).Max();
		var dayStart = time.StartOf(time.Day(running.Start));
		// The later of the two: an entry stopped at 08:40 keeps a 09:05 timer from being moved
		// before 08:40.
		var floor = lastStop > dayStart ? lastStop : dayStart;

		var projects = Linkable();
		var links = Links();
		var stretch = UntrackedActivity.EarlierStart(running.Start.ToUnixTimeMilliseconds(), cached.Snapshot.Attention,
			Covered(others, now), floor.ToUnixTimeMilliseconds(), segment => links.Place(segment, projects)?.ProjectId);
		if (stretch is null) return null;

		var start = DateTimeOffset.FromUnixTimeMilliseconds(stretch.Range.Start);
		// No offer when the earlier start would land on a locked day.
		if (owner.Rules.IsLocked(time.Day(start))) return null;
		return new EarlierStart(running, start, stretch.Projects.Count > 0 ? stretch.Projects[0] : null);
	}

	/// <summary>The untracked activity going on now while nothing is running, or null.</summary>
	public UntrackedStretch? OngoingUntracked(DateTimeOffset? at = null)
	{
		var now = at ?? DateTimeOffset.UtcNow;
		var time = owner.Time;
		var entries = owner.Entries;
		// Only while nothing is running and today has been read.
		if (!Enabled || entries.Any(e => EntryParts.IsRunning(e)) || !days.TryGetValue(time.Day(now), out var cached))
			return null;

		var lastStop = entries.Where(e => e.Stop is { } stop && stop <= now).Select(e => e.Stop!.Value)
			.DefaultIfEmpty(DateTimeOffset.MinValue).Max();
		var dayStart = time.StartOf(time.Day(now));
		var since = lastStop > dayStart ? lastStop : dayStart;

		var projects = Linkable();
		var links = Links();
		return UntrackedActivity.Ongoing(cached.Snapshot.Attention, Covered(entries, now), since.ToUnixTimeMilliseconds(),
			now.ToUnixTimeMilliseconds(), segment => links.Place(segment, projects)?.ProjectId, UntrackedActivity.OngoingAttention);
	}

	/// <summary>The stretches of agent activity with no entry over them on the wanted days that are not locked,
	/// keeping those with a prompt in them and leaving out the dismissed ones. Days not read yet have none.</summary>
	public List<UntrackedBlock> Untracked(IEnumerable<DateOnly> wanted, IEnumerable<TimeRange>? covered = null, DateTimeOffset? at = null)
	{
		if (!Enabled) return [];
		var now = at ?? DateTimeOffset.UtcNow;
		var time = owner.Time;
		// Time is covered by entries, with running ones counted to now, plus any ranges the caller
		// adds.
		List<TimeRange> allCovered = [.. Covered(owner.Entries, now).Concat(covered ?? Array.Empty<TimeRange>())];
		var projects = Linkable();
		var links = Links();
		var dismissedTime = owner.Preferences.DismissedUntrackedTime;
		var blocks = new List<UntrackedBlock>();
		// Locked days are skipped, and unread days give nothing.
		foreach (var day in wanted.Distinct().Where(d => !owner.Rules.IsLocked(d)))
		{
			if (!days.TryGetValue(day, out var cached)) continue;
			var dayRange = new TimeRange(time.StartOf(day).ToUnixTimeMilliseconds(), time.StartOf(day.AddDays(1)).ToUnixTimeMilliseconds());
			var prompts = cached.Snapshot.Attention.SelectMany(a => a.Prompts).ToList();
			foreach (var stretch in UntrackedActivity.Stretches(cached.Snapshot.Attention, allCovered, dayRange,
				now.ToUnixTimeMilliseconds(), segment => links.Place(segment, projects)?.ProjectId))
			{
				// Only stretches that contain at least one prompt are offered.
				if (!prompts.Any(p => stretch.Range.Contains(p))) continue;
				// Minutes from local midnight: a stretch starting at 09:30 gives 570. The day and
				// this minute make the block's id.
				var block = new UntrackedBlock(day, stretch, (int)((stretch.Range.Start - dayRange.Start) / 60000));
				// Dismissed blocks are matched by that id, so a stretch that starts at another
				// minute is offered again.
				if (!dismissedTime.Contains(block.Id)) blocks.Add(block);
			}
		}
		return blocks;
	}

	/// <summary>The segments read for the wanted days.</summary>
	public IReadOnlyList<AttentionSegment> Attention(IEnumerable<DateOnly> wanted) =>
		wanted.Distinct().SelectMany(d => days.TryGetValue(d, out var cached) ? cached.Snapshot.Attention : []).Distinct().ToList();

	/// <summary>Where each segment of activity is placed, by the repository links.</summary>
	public Func<Activity.AttentionSegment, SplitPlacement?> Placing()
	{
		var projects = Linkable();
		var links = Links();
		return segment => links.Place(segment, projects);
	}

	/// <summary>The project each repository routes to, by the repository links.</summary>
	public Func<AgentRepository, Guid?> Matcher()
	{
		var projects = Linkable();
		var links = Links();
		return repository => links.ProjectFor(repository, projects);
	}

	/// <summary>The project chosen for a repository, if any.</summary>
	public Guid? Chosen(AgentRepository repository) => chosen.TryGetValue(repository.Identity, out var id) ? id : null;

	/// <summary>
	/// A running entry covers up to now. A stop before the start collapses to zero length at the
	/// start.
	/// </summary>
	private static List<TimeRange> Covered(IEnumerable<TimeEntryResponse> entries, DateTimeOffset now) => [.. entries.Select(e =>
		new TimeRange(e.Start.ToUnixTimeMilliseconds(), Math.Max(e.Start.ToUnixTimeMilliseconds(), (e.Stop ?? now).ToUnixTimeMilliseconds())))];

	/// <summary>Stops offering an untracked block.</summary>
	public void Dismiss(UntrackedBlock block)
	{
		owner.SavePreferences(owner.Preferences with { DismissedUntrackedTime = owner.Preferences.DismissedUntrackedTime.Adding(block.Id) });
		Revision++;
		Changed?.Invoke();
	}

	/// <summary>The editor start for adding an untracked block as an entry, with its suggestion filled in.</summary>
	public EditorStart Editing(UntrackedBlock block)
	{
		var project = block.Stretch.Projects.Count > 0 ? (Guid?)block.Stretch.Projects[0] : null;
		var drafted = new EntryDraft { ProjectId = project, IsBillable = owner.Catalog.Project(project)?.IsBillable };
		var suggestion = Suggestion(block.Start, block.End, project);
		var take = suggestion is null ? null
			: Take(suggestion, trackedProject: project);
		return new EditorStart(
			Parts: take?.Stretches is null ? take?.Parts : null,
			Stretches: take?.Stretches, Draft: drafted);
	}

	/// <summary>Opens the editor for adding an untracked block as an entry.</summary>
	public Task<bool> EditAsync(UntrackedBlock block) =>
		owner.EditAsync(null, block.Start, block.End, false, Editing(block));

	/// <summary>The entries adding an untracked block would create, or null where it cannot be added directly:
	/// a locked day, a block with no project, or one the workspace's rules would leave incomplete.</summary>
	public CreateTimeEntryRequest[]? Requests(UntrackedBlock block)
		=> Build(block) is { Needs: null } built ? built.Entries : null;

	/// <summary>What the workspace's rules find missing from the entries a block would create, or null.</summary>
	public string? Needs(UntrackedBlock block) => Build(block)?.Needs;

	private (CreateTimeEntryRequest[] Entries, string? Needs)? Build(UntrackedBlock block)
	{
		// Null for a locked day or a block with no project.
		if (owner.Rules.IsLocked(block.Day) || block.Stretch.Projects.Count is 0) return null;

		var catalog = owner.Catalog;
		var id = block.Stretch.Projects[0];
		var suggestion = Suggestion(block.Start, block.End, id);
		var take = suggestion is null ? null : Take(suggestion, trackedProject: id);

		// The task the suggested part for the project has.
		Guid? TaskOn(Guid project) => take?.Parts?.FirstOrDefault(p => p.ProjectId == project)?.TaskId;

		// One entry per stretch.
		if (take?.Stretches is { } stretches && stretches.Length > 1)
		{
			CreateTimeEntryRequest[] entriesToCreate = [.. stretches.Select((s, i) =>
				new CreateTimeEntryRequest
				{
					Id = Guid.NewGuid(), ProjectId = s.ProjectId, TaskId = TaskOn(s.ProjectId),
					IsBillable = catalog.Project(s.ProjectId)?.IsBillable ?? false, Start = i is 0 ? block.Start : s.Start,
					Stop = i < stretches.Length - 1 ? stretches[i + 1].Start : block.End
				})];
			// Checked with an empty description and no tags. The first entry found wanting gives
			// the message.
			var needs = entriesToCreate.Select(r => Needs("", r.ProjectId, r.TaskId, [], null)).FirstOrDefault(n => n is not null);
			return (entriesToCreate, needs);
		}

		if (take?.Parts is { } parts && parts.Length > 1)
		{
			// One entry shared among the parts, under the largest one's project.
			var main = parts.First(p => p.Percent == parts.Max(q => q.Percent));
			CreateTimeEntryRequest[] entriesToCreate = [new()
			{
				Id = Guid.NewGuid(), ProjectId = main.ProjectId, TaskId = main.TaskId, IsBillable = main.IsBillable,
				Start = block.Start, Stop = block.End,
				Shares = [.. parts.Select(p => p.Request())]
			}];
			// Checked as a split, so project and task are checked per part and not on the entry.
			return (entriesToCreate, Needs("", null, null, [], parts, false));
		}

		// One entry on the block's project.
		CreateTimeEntryRequest[] only = [new()
		{
			Id = Guid.NewGuid(), ProjectId = id, IsBillable = catalog.Project(id)?.IsBillable ?? false,
			Start = block.Start, Stop = block.End
		}];
		return (only, Needs("", id, null, [], null));
	}

	/// <summary>What the workspace's rules find missing from an entry with these fields, in the editor's words, or
	/// null if nothing is.</summary>
	public string? Needs(string description, Guid? projectId, Guid? taskId, Guid[] tagIds, IReadOnlyList<SplitPart>? parts,
		bool describesParts = false)
	{
		var catalog = owner.Catalog;
		// Split means more than one part.
		var isSplit = parts is not null && parts.Count > 1;
		var missing = owner.Rules.Missing(description, projectId, taskId, tagIds, isSplit, catalog.Project(projectId), describesParts);
		// Only the first missing field is reported.
		if (missing.Count > 0) return NeedsWords(missing[0].What, catalog.Project(projectId));
		if (!isSplit) return null;

		// The first part, in order, that the rules find something missing from.
		var blocked = owner.Rules.MissingInParts(parts!, catalog).OrderBy(m => m.Key).FirstOrDefault();
		// An empty dictionary yields a default pair whose Value is null.
		if (blocked.Value is null) return null;
		var project = catalog.Project(parts![blocked.Key].ProjectId);
		// Reads the row's message back into a field. Description matches by text. Otherwise a row
		// with a project was missing a task, and one without was missing a project.
		return blocked.Value == EntryRules.DescriptionRequired ? NeedsWords("description", project)
			: parts[blocked.Key].ProjectId is not null ? NeedsWords("taskId", project)
			: NeedsWords("projectId", project);
	}

	private static string NeedsWords(string field, Spindle.Core.ProjectResponse? project) => field switch
	{
		"description" => "Needs a description",
		"projectId" => "Needs a project",
		"taskId" => project is not null ? $"Needs a task on {project.Name}" : "Needs a task",
		_ => "Needs a tag"
	};

	/// <summary>What the review lists on the wanted days that are not locked: stopped entries with a split
	/// suggestion or a drift, and untracked blocks, leaving out those put off, in order of start.</summary>
	public List<ReviewItem> Review(IEnumerable<DateOnly> wanted, IEnumerable<TimeRange>? covered = null, DateTimeOffset? at = null)
	{
		if (!Enabled) return [];
		var time = owner.Time;
		// Locked days are dropped before anything is listed.
		var open = wanted.Where(d => !owner.Rules.IsLocked(d)).ToHashSet();
		List<ReviewItem> items = [];
		// Only stopped entries count, by the day they start.
		foreach (var entry in owner.Entries.Where(e => e.Stop is not null && open.Contains(time.Day(e.Start))))
		{
			// A split entry is checked for drift. An unsplit one is checked for a suggestion.
			if (EntryParts.IsSplit(entry))
			{
				if (Drift(entry, at) is { } drift) items.Add(new ReviewItem.Drift(drift));
			}
			else if (Suggestion(entry) is { } suggestion)
				items.Add(new ReviewItem.Split(new SplitOffer(entry, suggestion)));
		}
		items.AddRange(Untracked(open, covered, at).Select(b => new ReviewItem.Untracked(b)));

		var putOff = owner.Preferences.ReviewPutOff;
		// Put-off items are matched by Id, and the rest are ordered by start.
		return [.. items.Where(i => !putOff.Contains(i.Id)).OrderBy(i => i.Start)];
	}

	public void PutOff(ReviewItem item)
	{
		// Put-offs are saved in preferences, so they last across sessions until Restore removes
		// them.
		owner.SavePreferences(owner.Preferences with { ReviewPutOff = owner.Preferences.ReviewPutOff.Adding(item.Id) });
		Revision++;
		Changed?.Invoke();
	}

	public void Restore(ReviewItem item)
	{
		owner.SavePreferences(owner.Preferences with { ReviewPutOff = owner.Preferences.ReviewPutOff.Removing(item.Id) });
		Revision++;
		Changed?.Invoke();
	}

	/// <summary>The label for acting on a review item.</summary>
	public string Action(ReviewItem item) => item switch
	{
		ReviewItem.Split split => Title(split.Offer.Suggestion),
		ReviewItem.Drift drift => Title(drift.Offer.Drift),
		_ => "Add entry"
	};

	/// <summary>Where the time of a review item would go once acted on, and for how many seconds.</summary>
	public List<ReviewResult> Outcomes(ReviewItem item)
	{
		switch (item)
		{
			case ReviewItem.Split split:
			{
				var suggestion = split.Offer.Suggestion;
				// Several stretches are cut at their real times. Otherwise the whole span is
				// shared by percent.
				return suggestion.Stretches is { Count: > 1 } stretches
					? Cut(stretches, item.Start, item.End)
					: [new ReviewResult(item.Start, item.End, Shares(
						suggestion.Parts.Select(p => (p.Target, p.Percent)),
						item.End - item.Start))];
			}
			case ReviewItem.Drift drift:
			{
				var entry = drift.Offer.Entry;
				// Before the drift, time goes to the entry's current parts. After it, to the
				// continuing parts.
				var at = DateTimeOffset.FromUnixTimeMilliseconds(drift.Offer.Drift.At);
				return [
					new ReviewResult(entry.Start, at, Shares(
						EntryParts.Parts(entry).Select(p => (TargetOf(p), p.Percent)),
						at - entry.Start)),
					new ReviewResult(at, item.End, Shares(
						Continuing(entry, drift.Offer.Drift).Select(p => (TargetOf(p), p.Percent)),
						item.End - at))
				];
			}
			case ReviewItem.Untracked u:
			{
				var block = u.Block;
				// A block with no project puts all its time on NoProject.
				if (block.Stretch.Projects.Count is 0)
					return [new ReviewResult(item.Start, item.End, [(NoProject, (long)(item.End - item.Start).TotalSeconds)])];

				// The same project adding the block would use.
				var place = block.Stretch.Projects[0];
				var suggestion = Suggestion(block.Start, block.End, place);
				var take = suggestion is null ? null
					: Take(suggestion, trackedProject: place);
				if (take is not null)
				{
					// A take exists only when there is a suggestion, so the suggestion is not null
					// here.
					if (take.Stretches is { Length: > 1 } && suggestion!.Stretches is { } sections)
						return Cut(sections, item.Start, item.End);
					if (take.Parts is { Length: > 1 })
						return [new ReviewResult(item.Start, item.End, Shares(
							suggestion!.Parts.Select(p => (p.Target, p.Percent)),
							item.End - item.Start))];
				}
				// Otherwise the whole span goes to the block's project.
				return [new ReviewResult(item.Start, item.End, [(Spindle.Activity.SplitTarget.Project(place), (long)(item.End - item.Start).TotalSeconds)])];
			}
			default:
				return [];
		}
	}

	/// <summary>Each stretch with its own real length.</summary>
	private static List<ReviewResult> Cut(IReadOnlyList<SplitStretch> stretches, DateTimeOffset start, DateTimeOffset end) =>
		[.. stretches.Select((stretch, index) =>
		{
			// The first stretch starts at the item's start and the last ends at its end. The
			// others run from their own start to the next one's start.
			var from = index == 0 ? start : DateTimeOffset.FromUnixTimeMilliseconds(stretch.Start);
			var to = index == stretches.Count - 1 ? end : DateTimeOffset.FromUnixTimeMilliseconds(stretches[index + 1].Start);
			return new ReviewResult(from, to, [(stretch.Target, (long)(to - from).TotalSeconds)]);
		})];

	/// <summary>The whole minutes, in seconds, a span is worth in these percentages.</summary>
	private static List<(Activity.SplitTarget Target, long Seconds)> Shares(IEnumerable<(Activity.SplitTarget Target, int Percent)> parts, TimeSpan span)
	{
		// Materialised once, so each percent and its target keep the same index.
		List<(Activity.SplitTarget, int)> list = [.. parts];
		// The span is rounded to whole minutes and clamped at zero, so a 45.5-minute span is
		// shared as 46 minutes.
		var minutes = SplitMath.Allocate((long)Math.Round(Math.Max(0, span.TotalMinutes)), [.. list.Select(p => p.Item2)]);
		return [.. list.Select((p, i) => (p.Item1, minutes[i] * 60))];
	}

	/// <summary>The target of a split part: its project, or no project.</summary>
	internal static Activity.SplitTarget TargetOf(SplitPart part) =>
		part.ProjectId is { } id ? Spindle.Activity.SplitTarget.Project(id) : NoProject;
}
