/*
 * Immutable record for one labelled row holding per-day long values, a seconds total and an
 * optional decimal amount.
 */
namespace Spindle.Core;

public sealed record WeeklyRow
{
    public string Key { get; init; } = "";
    public Guid? Id { get; init; }
    public string Name { get; init; } = "";
    public string? Detail { get; init; }
    public string? Color { get; init; }
    /// <summary>
    /// Days defaults to empty and has no fixed length here.
    /// </summary>
    public long[] Days { get; init; } = Array.Empty<long>();
    public long Seconds { get; init; }
    public decimal? Amount { get; init; }
}
