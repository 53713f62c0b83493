using System.ComponentModel.DataAnnotations;

namespace Spindle.Core;
public sealed record ClientRequest
{
    [Required]
    public string Name { get; init; } = default!;
}
