namespace Spindle.Core;

/// <summary>What a report is grouped by.</summary>
public enum ReportGrouping
{
    /// <summary>
    /// The values are set explicitly, so renumbering a member changes what a stored or sent number
    /// means.
    /// </summary>
    Project = 0,
    Client = 1,
    User = 2,
    Tag = 3,
    Task = 4,
    Description = 5,
}

/// <summary>The size of the periods a report is sub-grouped into.</summary>
public enum ReportResolution
{
    Day = 0,
    Week = 1,
    Month = 2,
}

/// <summary>How a report's rows are ordered within each group.</summary>
public enum ReportSort
{
    Date = 0,
    Duration = 1,
    Description = 2,
    User = 3,
    Project = 4,
    Earned = 5,
}
