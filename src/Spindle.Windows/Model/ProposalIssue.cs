using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>One thing wrong with an attribution proposal about to be logged.</summary>
public sealed record ProposalIssue(string Message, bool Blocking);

public static class ProposalIssues
{
    /// <summary>The request as the buckets that will land. A request carrying more than one share
    /// lands as one part per share. Any other request lands as its own single bucket at 100%.</summary>
    public static SplitPart[] Parts(TimeEntryRequest request)
    {
        var shares = request.Shares;
        // A null or single-element Shares uses the request's own project and task at 100%,
        // ignoring a lone share. Unset IsBillable counts as false.
        return shares is { Length: > 1 }
            ? [.. shares.Select(s => new SplitPart(s.ProjectId, s.TaskId, s.IsBillable.GetValueOrDefault(), s.Percent, s.Description))]
            : [new SplitPart(request.ProjectId, request.TaskId, request.IsBillable.GetValueOrDefault(), 100, null)];
    }
}
