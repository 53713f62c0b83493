/*
 * Immutable records for a weekly report: a request with optional date bounds, id filters, billable
 * and description filters, grouping and rounding settings, and the report with totals, per-day
 * dates and totals, and rows.
 */
namespace Spindle.Core;

public sealed record WeeklyReportRequest
{
    public ReportGrouping GroupBy { get; init; }
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public Guid[] UserIds { get; init; } = [];
    public Guid[] GroupIds { get; init; } = [];
    public Guid[] ProjectIds { get; init; } = [];
    public Guid[] ClientIds { get; init; } = [];
    public Guid[] TaskIds { get; init; } = [];
    public Guid[] TagIds { get; init; } = [];
    public bool? Billable { get; init; }
    public string? Description { get; init; }
    public RoundingMode Rounding { get; init; }
    public int RoundingMinutes { get; init; } = 15;
}

public sealed record WeeklyReport
{
    public string Currency { get; init; } = "";
    /// <summary>
    /// Starts as an all-zero totals object, so a report built without totals still has non-null
    /// totals.
    /// </summary>
    public ReportTotals Totals { get; init; } = new() { Seconds = 0, BillableSeconds = 0, EntryCount = 0 };
    public DateOnly[] Days { get; init; } = [];
    public long[] DayTotals { get; init; } = [];
    public WeeklyRow[] Rows { get; init; } = [];
}
