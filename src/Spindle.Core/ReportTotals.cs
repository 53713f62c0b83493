namespace Spindle.Core;

/// <summary>A range of days carrying the seconds tracked in it and the
/// billable (non-excluded) ones.</summary>
public sealed record ReportBucket
{
    /// <summary>The day the range starts.</summary>
    public required DateOnly Start { get; init; }

    /// <summary>Total tracked seconds over the range.</summary>
    public required long Seconds { get; init; }

    /// <summary>Seconds over the range that count toward billable time —
    /// the seconds less the excluded.</summary>
    public required long BillableSeconds { get; init; }
}

/// <summary>A report's totals. Amount and labor cost are null when the projects
/// carry no rates. BilledSeconds is the figure invoicing rounds to, shown
/// beside the actual Seconds; null without a billing quantum.</summary>
public sealed record ReportTotals
{
    /// <summary>Total tracked seconds.</summary>
    public required long Seconds { get; init; }

    /// <summary>Seconds that count toward billable time — Seconds less the
    /// excluded.</summary>
    public required long BillableSeconds { get; init; }

    /// <summary>Total billables, null when the projects carry no rates.</summary>
    public decimal? Amount { get; init; }

    /// <summary>Total labor cost, null when the projects carry no rates.</summary>
    public decimal? LaborCost { get; init; }

    /// <summary>How many entries the report covers.</summary>
    public required int EntryCount { get; init; }

    /// <summary>Billable seconds rounded up to the billing quantum — the
    /// figure invoicing rounds to, shown beside the actual Seconds; null
    /// without a quantum.</summary>
    public long? BilledSeconds { get; init; }
}
