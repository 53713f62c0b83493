/*
 * Immutable record naming a workspace, its organization id and a WorkspaceRole value.
 */
namespace Spindle.Core;

public sealed record WorkspaceSummary
{
    public Guid Id { get; init; }
    public Guid OrganizationId { get; init; }
    public string Name { get; init; } = "";
    public WorkspaceRole Role { get; init; }
}
