namespace Spindle.Core;

/// <summary>
/// The change the client will send next.
/// </summary>
public enum PendingChangeKind
{
    /// <summary>A new running entry, waiting to be created on the server.</summary>
    Create = 0,

    /// <summary>A change to an entry that already exists.</summary>
    Update = 1,

    /// <summary>Ends a running entry at the stop time of <see cref="PendingChange.Desired"/>.</summary>
    Stop = 2,

    /// <summary>Removes an entry.</summary>
    Delete = 3,
}
