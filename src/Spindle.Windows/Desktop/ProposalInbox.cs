using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Desktop;

/// <summary>The agent's unanswered proposals for this workspace, what needs reviewing
/// around each, and the session's answered ones (what Review walks back through).</summary>
public sealed class ProposalInbox(MainWindow owner)
{
	private MainWindow owner = owner;
	private readonly List<Done> done = [];
	/// <summary>
	/// Ids listed at least once for the loaded workspace, so Arrived counts only proposals not
	/// heard of before.
	/// </summary>
	private readonly HashSet<string> seen = [];
	private List<AgentProposal> pending = [];
	private Dictionary<string, List<ProposalIssue>> issues = [];
	private Guid? loadedFor;
	private bool hasLoaded;

	public event Action? Changed;
	public event Action<int, string>? Arrived;

	/// <summary>The session's answered proposals, oldest first, which is what Review walks
	/// back through; empty once a workspace is left.</summary>
	public IReadOnlyList<Done> Saved => done;

	/// <summary>The workspace on screen's unanswered proposals, in the order they came in;
	/// empty if the inbox last heard from another workspace.</summary>
	public AgentProposal[] Pending => this.owner.Workspace is { } workspace && this.loadedFor == workspace.Id
		? pending.ToArray()
		: [];

	/// <summary>The unanswered proposal for one entry, or null.</summary>
	public AgentProposal? ChangeFor(Guid entryId)
		=> this.Pending.FirstOrDefault(p => p.EntryId == entryId);

	/// <summary>The entry a proposal points at, null for one that asks to add.</summary>
	public TimeEntryResponse? Entry(Guid? id)
		=> id is { } entryId ? this.owner.Entries.FirstOrDefault(e => e.Id == entryId) : null;

	/// <summary>What saving a proposal would send, against the entry as it is in the
	/// app right now.</summary>
	public TimeEntryRequest Request(AgentProposal proposal) => proposal.Request(this.Entry(proposal.EntryId));

	/// <summary>Why a proposal can't be saved, blocking ones first.</summary>
	public List<ProposalIssue> Issues(AgentProposal proposal, IReadOnlyList<AgentProposal>? pending = null)
		=> this.issues.TryGetValue(proposal.Id, out var found) ? found : [];

	/// <summary>The days a set of proposals falls on, local to the app, oldest first, the
	/// nearest days fetched to put them on screen.</summary>
	public DateOnly[] Days(IReadOnlyList<AgentProposal> proposals)
	{
		// A proposal that leaves Start or Stop unchanged falls back to the entry's own times. A
		// stamp neither side has is dropped.
		var stamps = proposals
			.SelectMany(p => new DateTimeOffset?[] { p.Fields.Start ?? p.Original?.Start, p.Fields.Stop ?? p.Original?.Stop })
			.OfType<DateTimeOffset>()
			.ToArray();

		// No times at all means no days, and LoadAsync then loads no entries.
		if (stamps.Length == 0) return [];

		var first = this.owner.Time.Day(stamps.Min());
		var last = this.owner.Time.Day(stamps.Max());
		// Every day from the first through the last inclusive; day numbers 10 and 12 give three
		// days.
		return Enumerable.Range(0, last.DayNumber - first.DayNumber + 1).Select(first.AddDays).ToArray();
	}

	public async Task RefreshAsync()
	{
		if (this.owner.Api is not { } api || this.owner.Workspace is not { } workspace)
			return;

		// Moving to another workspace drops everything held for the last one. Clearing hasLoaded
		// keeps the first list from the new workspace from being announced as new arrivals.
		if (this.loadedFor != workspace.Id)
		{
			this.loadedFor = workspace.Id;
			this.hasLoaded = false;
			this.seen.Clear();
			this.pending = [];
			this.issues = [];
			this.done.Clear();
		}

		AgentProposalsResponse response;

		try
		{
			response = await api.GetAgentProposalsAsync(workspace.Id);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
		{
			// An unreachable server leaves the last list as it was, without a word.
			return;
		}

		// Another refresh or a Clear may have moved the inbox on while this one waited, so an
		// answer for a workspace no longer loaded is dropped.
		if (this.loadedFor != workspace.Id) return;

		var unanswered = response.Pending.Select(FromServer).ToList();
		// Worked out before seen is updated below; afterwards every id would count as seen.
		var arrived = unanswered.Where(p => !seen.Contains(p.Id)).ToList();

		this.pending = unanswered;
		// Keyed by the same "D" string FromServer gives as the proposal's Id, which is how Issues
		// finds them.
		this.issues = response.Pending.ToDictionary(
			p => p.Id.ToString("D"),
			p => p.Blocking.Select(m => new ProposalIssue(m, true))
				.Concat(p.Warnings.Select(m => new ProposalIssue(m, false))).ToList());
		this.seen.UnionWith(unanswered.Select(p => p.Id));

		Changed?.Invoke();

		// The first load of a workspace is never announced. Only the newest arrival's client is
		// named, with the count: three new ones from two clients report 3 and the last one's
		// client.
		if (this.hasLoaded && arrived.Count > 0)
			Arrived?.Invoke(arrived.Count, arrived[^1].Client);

		this.hasLoaded = true;
	}

	/// <summary>A proposal as it came off the wire; split parts are kept only where there
	/// are more than one of them.</summary>
	public static AgentProposal FromServer(AgentProposalResponse proposal)
	{
		// A single share is not a split, so one part is kept as no parts at all. The original's
		// shares below follow the same rule.
		static ProposalPart[] Parts(TimeShareResponse[] shares) => shares.Length <= 1
			? []
			: shares.Select(ProposalPart.From).ToArray();

		return new AgentProposal
		{
			Id = proposal.Id.ToString("D"),
			WorkspaceId = proposal.WorkspaceId,
			EntryId = proposal.EntryId,
			Original = proposal.Original is { } original ? new TimeEntryResponse
			{
				Id = proposal.EntryId ?? Guid.Empty,
				WorkspaceId = proposal.WorkspaceId,
				Description = original.Description,
				ProjectId = original.ProjectId,
				TaskId = original.TaskId,
				IsBillable = original.IsBillable,
				Start = original.Start,
				Stop = original.Stop,
				Shares = original.Shares.Length > 1 ? original.Shares : [],
			} : null,
			Fields = new ProposalFields(
				proposal.Fields.Start,
				proposal.Fields.Stop,
				proposal.Fields.Description,
				proposal.Fields.Work is { } work ? new ProposalWork(
					work.ProjectId,
					work.TaskId,
					work.IsBillable,
					Parts(work.Shares)) : null),
			Reason = proposal.Reason,
			Client = proposal.Client,
			ProposedAt = proposal.ProposedAt,
		};
	}

	/// <summary>Brings in the unanswered proposals and loads the entries around the days
	/// they fall on.</summary>
	public async Task LoadAsync()
	{
		await RefreshAsync();

		var days = Days(Pending);

		// Loads from the start of the day before the first day up to the start of the day after
		// the last, so the neighbours of the first day come onto the screen too.
		if (days.Length > 0)
			await this.owner.LoadEntriesAsync(this.owner.Time.StartOf(days[0].AddDays(-1)), this.owner.Time.StartOf(days[^1].AddDays(1)));
	}

	public async Task AcceptAsync(AgentProposal proposal)
	{
		await ApplyAsync(proposal);
		await this.owner.RefreshSafelyAsync();
	}

	/// <summary>Asks the server to apply a proposal to its entry, the entry as it was
	/// before kept for taking it back.</summary>
	private async Task ApplyAsync(AgentProposal proposal)
	{
		// Read before the server applies the proposal, so Done keeps the entry as it was for
		// UndoAsync. Null means the proposal adds an entry.
		var current = Entry(proposal.EntryId);
		var response = await this.owner.Api!.ApplyAgentProposalAsync(proposal.WorkspaceId, Guid.Parse(proposal.Id));

		// This runs only after the server has answered. A failed apply throws before this line and
		// leaves the proposal pending.
		this.pending.RemoveAll(p => p.Id == proposal.Id);
		this.done.Add(new Done(proposal, response.Entry.Id, current));
	}

	/// <summary>Writes in every unanswered proposal that has nothing blocking it, with one
	/// reload at the end; the report back counts what went in and what the server refused.</summary>
	public async Task<(int Added, int Failed)> AcceptAllAsync()
	{
		// Proposals with any blocking issue are left for the user. Warnings alone do not hold one
		// back.
		var ready = this.Pending.Where(p => this.Issues(p).All(i => i.Blocking == false)).ToArray();
		var added = 0;
		var failed = 0;

		foreach (var proposal in ready)
			try
			{
				await ApplyAsync(proposal);
				added++;
			}
			catch (Exception ex) when (ex is ApiException or HttpRequestException or InvalidOperationException or TaskCanceledException)
			{
				// A refused proposal is counted and the rest still go in; one failure never stops
				// the batch.
				failed++;
			}

		// One reload covers every apply, rather than one reload for each proposal.
		await this.owner.RefreshSafelyAsync();
		return (added, failed);
	}

	/// <summary>Tells the server someone took this proposal's answer in the editor and
	/// saved it.</summary>
	public Task SavedInEditorAsync(AgentProposal proposal, Guid? entryId)
		=> AnswerAsync(proposal, api => api.SavedAgentProposalAsync(proposal.WorkspaceId, Guid.Parse(proposal.Id), entryId ?? proposal.EntryId));

	/// <summary>Tells the server this proposal is never going to be applied.</summary>
	public Task DiscardAsync(AgentProposal proposal)
		=> AnswerAsync(proposal, api => api.DiscardAgentProposalAsync(proposal.WorkspaceId, Guid.Parse(proposal.Id)));

	public async Task DiscardAllAsync()
	{
		// Pending is a copy, so AnswerAsync can remove from the list underneath while this loop
		// walks it.
		foreach (var proposal in this.Pending)
			await DiscardAsync(proposal);
	}

	private async Task AnswerAsync(AgentProposal proposal, Func<SpindleApiClient, Task> answer)
	{
		// The proposal leaves the list, and Changed fires, before the server call, so the view
		// drops it at once.
		this.pending.RemoveAll(p => p.Id == proposal.Id);
		Changed?.Invoke();

		try
		{
			await answer(this.owner.Api!);
		}
		finally
		{
			// The reload runs whether or not the server took the answer. A refused answer puts the
			// proposal back on the list, and the error still reaches the caller.
			await RefreshAsync();
		}
	}

	/// <summary>Takes back a written-in proposal: gives the entry back as it was, or deletes
	/// one the proposal added, reopens the proposal on the server and re-lists the pending ones.</summary>
	public async Task UndoAsync(Done item)
	{
		// Undo works only on an entry still among those loaded in the window.
		var current = this.Entry(item.EntryId) ?? throw new InvalidOperationException("The entry is gone.");

		// Before holds the entry as it was, and it is written back over the current one. Split
		// details are sent only when there was more than one share.
		if (item.Before is { } before)
			await this.owner.UpdateEntryAsync(current, EntryParts.Request(before) with
			{
				DescribeParts = before.Shares.Length > 1 ? SplitMath.DescribesParts(before) : null,
			});
		else
			await this.owner.DeleteEntryAsync(current);

		this.done.Remove(item);

		// The entry is put back before the proposal reopens, and the reload then lists it as
		// pending again.
		await this.owner.Api!.ReopenAgentProposalAsync(item.Proposal.WorkspaceId, Guid.Parse(item.Proposal.Id));
		await RefreshAsync();
	}

	/// <summary>Stops remembering what's been accepted, for leaving the review.</summary>
	public void EndReview() => this.done.Clear();

	/// <summary>
	/// Unlike EndReview, this forgets the workspace too. Pending reads as empty until the next
	/// RefreshAsync loads one.
	/// </summary>
	public void Clear()
	{
		this.loadedFor = null;
		this.hasLoaded = false;
		this.seen.Clear();
		this.pending = [];
		this.issues = [];
		this.done.Clear();
	}

	/// <summary>One written-in proposal, kept with the entry as it was for taking it back.</summary>
	public sealed record Done(AgentProposal Proposal, Guid EntryId, TimeEntryResponse? Before);
}
