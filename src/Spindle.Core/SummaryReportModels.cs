/*
 * Plain data records with no behaviour: a stop time for a running entry, a split entry's target, a
 * summary report's filters and its result, and a tag name. A report result holds totals, time
 * buckets and groups, and each group can nest further groups.
 */
namespace Spindle.Core;

/// <summary>Stops a running time entry.</summary>
public sealed record StopTimeEntryRequest
{
    public DateTimeOffset? Stop { get; init; }
}

/// <summary>Project and repository a split time entry goes to.</summary>
public sealed record SplitTargetResponse
{
    public Guid? ProjectId { get; init; }
    public AgentRepositoryDto? Repository { get; init; }
}

/// <summary>Grouping, filter and rounding for a summary report.</summary>
public sealed record SummaryReportRequest
{
    public ReportGrouping GroupBy { get; init; }
    /// <summary>
    /// Defaults to Description when an initializer leaves it unset. Being nullable, a caller can
    /// clear it by assigning null.
    /// </summary>
    public ReportGrouping? SubGroupBy { get; init; } = ReportGrouping.Description;
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    /// <summary>
    /// The filter arrays start empty rather than null, so they can be enumerated without a null
    /// check unless a caller assigns null.
    /// </summary>
    public Guid[] UserIds { get; init; } = Array.Empty<Guid>();
    public Guid[] GroupIds { get; init; } = Array.Empty<Guid>();
    public Guid[] ProjectIds { get; init; } = Array.Empty<Guid>();
    public Guid[] ClientIds { get; init; } = Array.Empty<Guid>();
    public Guid[] TaskIds { get; init; } = Array.Empty<Guid>();
    public Guid[] TagIds { get; init; } = Array.Empty<Guid>();
    public bool? Billable { get; init; }
    public string Description { get; init; } = "";
    public RoundingMode Rounding { get; init; }
    /// <summary>
    /// Defaults to 15 when not set, alongside whichever Rounding mode is chosen.
    /// </summary>
    public int RoundingMinutes { get; init; } = 15;
}

/// <summary>Result of a summary report: totals, time buckets and groups.</summary>
public sealed record SummaryReport
{
    public string Currency { get; init; } = "";
    /// <summary>
    /// Starts as zero seconds, zero billable seconds and zero entries, so an empty report still has
    /// totals.
    /// </summary>
    public ReportTotals Totals { get; init; } = new() { Seconds = 0, BillableSeconds = 0, EntryCount = 0 };
    public ReportResolution Resolution { get; init; }
    public ReportBucket[] Buckets { get; init; } = Array.Empty<ReportBucket>();
    public SummaryGroup[] Groups { get; init; } = Array.Empty<SummaryGroup>();
}

/// <summary>One grouping of a summary report's entries.</summary>
public sealed record SummaryGroup
{
    public string Key { get; init; } = "";
    public Guid? Id { get; init; }
    public string Name { get; init; } = "";
    public string? Detail { get; init; }
    public string? Color { get; init; }
    public long Seconds { get; init; }
    public long BillableSeconds { get; init; }
    /// <summary>
    /// Unlike Seconds and BillableSeconds, these three are nullable, so a group can carry no value
    /// for them at all.
    /// </summary>
    public long? BilledSeconds { get; init; }
    public decimal? Amount { get; init; }
    public decimal? LaborCost { get; init; }
    /// <summary>
    /// Groups nest recursively through this array, which starts empty.
    /// </summary>
    public SummaryGroup[] SubGroups { get; init; } = Array.Empty<SummaryGroup>();
}

/// <summary>Name for a tag create/update request.</summary>
public sealed record TagRequest
{
    public string Name { get; init; } = "";
}
