namespace Spindle.Core;

/// <summary>
/// How a day's tracked work counts for billing, set per project, per user on a project, and
/// defaulted per organization.
/// </summary>
public enum BillingMode
{
    /// <summary>Billed for what was tracked that day, exactly.</summary>
    AsTracked = 0,

    /// <summary>Billed up to the project's hours per day.</summary>
    PerDay = 1,

    /// <summary>Billed a full day's hours, whenever anything was tracked.</summary>
    FullDay = 2,
}
