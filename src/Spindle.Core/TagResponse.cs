/*
 * Sealed record pairing a Guid identifier with a name, which defaults to empty rather than null.
 */
using System;

namespace Spindle.Core;

public sealed record TagResponse
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
}
