/*
 * Holds the fields of a project create or update; the nullable ones can be left null, while the
 * strings start empty and the two flags start false.
 */
namespace Spindle.Core;

/// <summary>Body of a project create or update.</summary>
public sealed record ProjectRequest
{
    public string Name { get; init; } = "";
    public Guid? ClientId { get; init; }
    public string Color { get; init; } = "";
    public bool IsPrivate { get; init; }
    public bool IsBillable { get; init; }
    public bool? SeparateBilledTime { get; init; }
    public long? EstimateSeconds { get; init; }
    public decimal? HourlyRate { get; init; }
    public BillingMode? BillingMode { get; init; }
    public decimal? DailyHours { get; init; }
}
