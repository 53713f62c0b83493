/*
 * Immutable project read model carrying settings, billing fields and nested task records; the task
 * array defaults to empty when not set.
 */
namespace Spindle.Core;

public sealed record ProjectResponse
{
    public Guid Id { get; init; }

    public string Name { get; init; } = "";

    public Guid? ClientId { get; init; }

    public string Color { get; init; } = "";

    public bool IsPrivate { get; init; }

    public bool IsBillable { get; init; }

    public bool SeparateBilledTime { get; init; }

    public long? EstimateSeconds { get; init; }

    public DateTimeOffset? ArchivedAt { get; init; }

    /// <summary>
    /// Total tracked time as whole seconds in a 64-bit value, the same unit as EstimateSeconds.
    /// </summary>
    public long TrackedSeconds { get; init; }

    public TaskResponse[] Tasks { get; init; } = [];

    public decimal? HourlyRate { get; init; }

    public bool CanManage { get; init; }

    public BillingMode BillingMode { get; init; }

    public decimal? DailyHours { get; init; }
}
