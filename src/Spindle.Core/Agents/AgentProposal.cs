using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spindle.Core;

public sealed record AgentProposal
{
    public AgentProposal()
    {
        // A record copy made with `with` keeps this Id; only a fresh instance gets a new one.
        Id = Guid.NewGuid().ToString();
        // All fields null stages no change; Request then mirrors the current entry.
        Fields = new ProposalFields(null, null, null, null);
        Reason = "";
    }

    /// <summary>
    /// Correlates a card with <c>spindle_propose</c> and <c>spindle_apply_proposal</c>.
    /// Not a Toggl identifier — the MCP tools take it only as an opaque handle.
    /// </summary>
    public string Id
    {
        get;
        init;
    }

    public Guid WorkspaceId
    {
        get;
        init;
    }

    /// <summary>
    /// Null for a new entry.
    /// </summary>
    public Guid? EntryId
    {
        get;
        init;
    }

    /// <summary>
    /// What <see cref="EntryId"/> was when the card was opened.
    /// </summary>
    public TimeEntryResponse? Original
    {
        get;
        init;
    }

    public ProposalFields Fields
    {
        get;
        init;
    }

    /// <summary>
    /// Justifies the change, e.g. "new project Marketing — PROJ-413 matched". Display
    /// only — never part of the update request.
    /// </summary>
    public string Reason
    {
        get;
        init;
    }

    /// <summary>
    /// The <c>spindle serve</c> HTTP client name the card arrived through. Display only.
    /// </summary>
    public string Client
    {
        get;
        init;
    }

    public DateTimeOffset ProposedAt
    {
        get;
        init;
    }

    public bool IsNew => EntryId is null;

    /// <summary>
    /// The full update body: hydrated from <paramref name="current"/> so description,
    /// project, tags and billable survive. The proposed split travels from the
    /// proposal exactly as staged — adopting <paramref name="current"/>'s breakdown here
    /// would have the apply step undo a split the agent created.
    ///
    /// <paramref name="current"/> is null for a new entry, which starts from an
    /// empty shape.
    /// </summary>
    public TimeEntryRequest Request(TimeEntryResponse? current)
    {
        // A single existing share is treated as no split and becomes an empty list. A new entry
        // without a proposed start begins now.
        var request = current is null
            ? new TimeEntryRequest
            {
                Description = "",
                TagIds = [],
                IsBillable = false,
                Start = Fields.Start ?? DateTimeOffset.UtcNow,
                Stop = Fields.Stop,
                Shares = [],
            }
            : new TimeEntryRequest
            {
                Description = current.Description,
                ProjectId = current.ProjectId,
                TaskId = current.TaskId,
                TagIds = current.TagIds,
                IsBillable = current.IsBillable,
                Start = current.Start,
                Stop = current.Stop,
                Shares = current.Shares.Length > 1
                    ? [.. current.Shares.Select(s => ProposalPart.From(s).Request())]
                    : [],
            };

        // A null field keeps the hydrated value, so a proposal can replace Start, Stop or
        // Description but never clear them.
        if (Fields.Start is { } start)
        {
            request = request with
            {
                Start = start
            };
        }

        if (Fields.Stop is { } stop)
        {
            request = request with
            {
                Stop = stop
            };
        }

        if (Fields.Description is { } description)
        {
            // A top-level description overrides every part's own one, so the check below sees none
            // and DescribeParts ends false. Work is applied after this, so part descriptions it
            // stages survive.
            request = request with
            {
                Description = description, Shares = request.Shares.Select(s => s with { Description = null }).ToArray()
            };
        }

        if (Fields.Work is { } work)
        {
            // Zero or one part means an unsplit entry: its project, task and billable move onto
            // the entry itself and any existing shares are dropped.
            request = work.Shares.Length <= 1
                ? request with { ProjectId = work.ProjectId, TaskId = work.TaskId, IsBillable = work.IsBillable, Shares = [] }
                : Splitting(request with { Shares = [.. work.Shares.Select(s => s.Request())] }, work.Shares);
        }

        // Describe parts iff any part names its own description. "" rather than null
        // where absent because null means "unspecified" on the wire.
        if (request.Shares.Length > 1)
        {
            var describeParts = request.Shares.Any(s => s.Description is not null);
            request = request with { DescribeParts = describeParts };
            if (describeParts)
            {
                var shares = request.Shares.Select(s => s with { Description = s.Description ?? "" }).ToArray();
                request = request with
                {
                    Shares = shares, Description = SplitMath.JoinDescriptions(shares.Select(s => s.Description))
                };
            }
        }

        return request;
    }

    // The undivided fields of a split request take the largest part's project and settings.
    private static TimeEntryRequest Splitting(TimeEntryRequest request, IReadOnlyList<ProposalPart> parts)
    {
        // Only reached with two or more parts, so First always finds a match. On a tied percentage
        // the earliest part in the list wins.
        var largest = parts.First(p => p.Percent == parts.Max(q => q.Percent));
        return request with
        {
            ProjectId = largest.ProjectId,
            TaskId = largest.TaskId,
            IsBillable = largest.IsBillable
        };
    }
}
