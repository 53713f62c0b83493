using System.ComponentModel.DataAnnotations;

namespace Spindle.Core;
public sealed record ClientRequest
{
    /// <summary>
    /// [Required] rejects null and, by default, empty strings. The default! only quiets the
    /// nullable warning.
    /// </summary>
    [Required]
    public string Name { get; init; } = default!;

    /// <summary>Archives the client when true, restores it when false, leaves it as it is when null.</summary>
    public bool? Archived { get; init; }
}
