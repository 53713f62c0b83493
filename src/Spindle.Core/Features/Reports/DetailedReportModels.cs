namespace Spindle.Core;

/// <summary>
/// A detailed report request.
/// </summary>
public sealed record DetailedReportRequest
{
    /// <summary>
    /// Gets or sets the sort column.
    /// </summary>
    public ReportSort Sort { get; init; }

    /// <summary>
    /// Gets or sets a value indicating whether to sort descending.
    /// </summary>
    public bool Descending { get; init; } = true;

    /// <summary>
    /// Gets or sets the 1-based page number.
    /// </summary>
    public int Page { get; init; } = 1;

    /// <summary>
    /// Gets or sets the page size.
    /// </summary>
    public int PageSize { get; init; } = 50;

    /// <summary>
    /// Gets or sets the inclusive start date.
    /// </summary>
    public DateOnly? From { get; init; }

    /// <summary>
    /// Gets or sets the inclusive end date.
    /// </summary>
    public DateOnly? To { get; init; }

    /// <summary>
    /// Gets or sets the user ID filter.
    /// </summary>
    public Guid[] UserIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the user group ID filter.
    /// </summary>
    public Guid[] GroupIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the project ID filter.
    /// </summary>
    public Guid[] ProjectIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the client ID filter.
    /// </summary>
    public Guid[] ClientIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the task ID filter.
    /// </summary>
    public Guid[] TaskIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the tag ID filter (matches entries carrying any of these tags).
    /// When empty, no tag filter is applied.
    /// </summary>
    public Guid[] TagIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the optional billable flag.
    /// </summary>
    public bool? Billable { get; init; }

    /// <summary>
    /// Gets or sets the partial description filter.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets or sets the duration rounding mode applied to each entry.
    /// Use <see cref="RoundingMode.None"/> for raw Toggl durations.
    /// </summary>
    public RoundingMode Rounding { get; init; }

    /// <summary>
    /// Gets or sets the snap in minutes used when
    /// <see cref="Rounding"/> is <see cref="RoundingMode.Up"/> or
    /// <see cref="RoundingMode.Down"/>.
    /// </summary>
    public int RoundingMinutes { get; init; } = 15;
}

/// <summary>
/// A detailed report.
/// </summary>
public sealed record DetailedReport
{
    /// <summary>
    /// Gets or sets the report currency.
    /// </summary>
    public string Currency { get; init; } = "";

    /// <summary>
    /// Gets or sets the raw report totals.
    /// </summary>
    public ReportTotals Totals { get; init; } = new() { Seconds = 0, BillableSeconds = 0, EntryCount = 0 };

    /// <summary>
    /// Gets or sets the page number.
    /// </summary>
    public int Page { get; init; }

    /// <summary>
    /// Gets or sets the page size.
    /// </summary>
    public int PageSize { get; init; }

    /// <summary>
    /// Gets or sets the total count before paging.
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// Gets or sets the report entries.
    /// </summary>
    public DetailedEntry[] Entries { get; init; } = [];
}

/// <summary>
/// A detailed report entry.
/// </summary>
public sealed record DetailedEntry
{
    /// <summary>
    /// Gets or sets the report entry identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets or sets the user identifier.
    /// </summary>
    public Guid UserId { get; init; }

    /// <summary>
    /// Gets or sets the user display name.
    /// </summary>
    public string UserName { get; init; } = "";

    /// <summary>
    /// Gets or sets the raw description as it came from Toggl, with any markup
    /// (e.g. ``**bold**``) intact.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// Gets or sets the project identifier.
    /// </summary>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// Gets or sets the project display name.
    /// </summary>
    public string? ProjectName { get; init; }

    /// <summary>
    /// Gets or sets the project color.
    /// </summary>
    public string? ProjectColor { get; init; }

    /// <summary>
    /// Gets or sets the client display name.
    /// </summary>
    public string? ClientName { get; init; }

    /// <summary>
    /// Gets or sets the task identifier.
    /// </summary>
    public Guid? TaskId { get; init; }

    /// <summary>
    /// Gets or sets the task display name.
    /// </summary>
    public string? TaskName { get; init; }

    /// <summary>
    /// Gets or sets the tag identifiers attached to the entry.
    /// </summary>
    public Guid[] TagIds { get; init; } = [];

    /// <summary>
    /// Gets or sets the tag display names attached to the entry.
    /// </summary>
    public string[] Tags { get; init; } = [];

    /// <summary>
    /// Gets or sets a value indicating whether the entry is billable.
    /// </summary>
    public bool IsBillable { get; init; }

    /// <summary>
    /// Gets or sets the entry start.
    /// </summary>
    public DateTimeOffset Start { get; init; }

    /// <summary>
    /// Gets or sets the entry stop.
    /// </summary>
    public DateTimeOffset Stop { get; init; }

    /// <summary>
    /// Gets or sets the tracked duration in seconds.
    /// </summary>
    public long Seconds { get; init; }

    /// <summary>
    /// Gets or sets the raw booked amount.
    /// </summary>
    public decimal? Amount { get; init; }

    /// <summary>
    /// Gets or sets the derived labor cost.
    /// </summary>
    public decimal? LaborCost { get; init; }

    /// <summary>
    /// Gets or sets the percentage of the total.
    /// </summary>
    public int Percent { get; init; }

    /// <summary>
    /// Gets or sets the per-user shares.
    /// </summary>
    public TimeShareResponse[] Shares { get; init; } = [];
}
