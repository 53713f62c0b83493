namespace Spindle.Core;

/// <summary>
/// An organization member's own access: <see cref="Full"/> against <see cref="ReadOnly"/>,
/// alongside their role.
/// </summary>
public enum OrganizationAccess
{
    /// <summary>
    /// Values are set explicitly, so keep them when adding or reordering members.
    /// </summary>
    Full = 0,
    ReadOnly = 1,
}

/// <summary>
/// What an organization member may do: an <see cref="Owner"/> runs the organization, an
/// <see cref="Admin"/> runs its members and workspaces, and a <see cref="Member"/> does the
/// work.
/// </summary>
public enum OrganizationRole
{
    Owner = 0,
    Admin = 1,
    Member = 2,
}

/// <summary>
/// What a user may do within a workspace: an <see cref="Admin"/> manages it, a
/// <see cref="Member"/> works in it.
/// </summary>
public enum WorkspaceRole
{
    /// <summary>
    /// Admin is 0 here but 1 in OrganizationRole, so never convert between them by number.
    /// </summary>
    Admin = 0,
    Member = 1,
}
