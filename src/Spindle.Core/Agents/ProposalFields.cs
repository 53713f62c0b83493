namespace Spindle.Core;

/// <summary>What a proposal changes: each field null where it leaves the entry as it is.</summary>
public sealed record ProposalFields(DateTimeOffset? Start, DateTimeOffset? Stop, string? Description, ProposalWork? Work);

/// <summary>The project, task and billable a proposal gives the entry, or its parts when it splits it.</summary>
public sealed record ProposalWork(Guid? ProjectId, Guid? TaskId, bool IsBillable, ProposalPart[] Shares);

/// <summary>One part of a proposed split.</summary>
public sealed record ProposalPart(Guid? ProjectId, Guid? TaskId, bool IsBillable, int Percent, string? Description)
{
    /// <summary>
    /// From and Request copy the same five fields. A new field has to be added to both directions,
    /// or it is lost on the round trip.
    /// </summary>
    public static ProposalPart From(TimeShareResponse share)
        => new(share.ProjectId, share.TaskId, share.IsBillable, share.Percent, share.Description);

    public TimeShareRequest Request() => new()
    {
        ProjectId = ProjectId,
        TaskId = TaskId,
        IsBillable = IsBillable,
        Percent = Percent,
        Description = Description,
    };
}
