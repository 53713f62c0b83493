namespace Spindle.Core;

/// <summary>Body of POST time-entries/bulk-update: the same change for every entry named.</summary>
public sealed record BulkUpdateTimeEntriesRequest
{
    /// <summary>
    /// Empty by default, so an omitted list names no entry.
    /// </summary>
    public Guid[] Ids { get; init; } = [];
    /// <summary>
    /// One change applied identically to every id in Ids.
    /// </summary>
    public TimeEntryRequest Changes { get; init; } = new();
}

/// <summary>Body of POST time-entries/bulk-delete.</summary>
public sealed record BulkDeleteTimeEntriesRequest
{
    public Guid[] Ids { get; init; } = [];
}
