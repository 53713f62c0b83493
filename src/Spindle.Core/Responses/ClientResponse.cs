/*
 * Immutable client view; a null ArchivedAt means no archive time is set.
 */
namespace Spindle.Core;
public sealed record ClientResponse
{
    public Guid Id { get; init; }
    public string Name { get; init; } = default!;
    public DateTimeOffset? ArchivedAt { get; init; }
    public int ActiveProjectCount { get; init; }
}
