using System;

namespace Spindle.Core;

/// <summary>
/// Every property is nullable so a request can carry only the fields to change, and null means
/// leave that field as is. For ProjectId and TaskId, Guid.Empty is not null: it clears the
/// assignment. Record equality compares TagIds and Shares by array reference, so requests with
/// equal contents in separate arrays are not equal.
/// </summary>
public sealed record TimeEntryRequest
{
    /// <summary>
    /// Default, if <see langword="null"/>, is adjust description / leave it unchanged.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is adjust project / leave it unchanged.
    /// </summary>
    /// <remarks>
    /// A value of <see cref="Guid.Empty"/> is interpreted as being
    /// equivalent to removing the project assignment.
    /// </remarks>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is adjust task / leave it unchanged.
    /// </summary>
    /// <remarks>
    /// A value of <see cref="Guid.Empty"/> is interpreted as being
    /// equivalent to removing the task assignment.
    /// </remarks>
    public Guid? TaskId { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is to adjust tags / leave them unchanged.
    /// </summary>
    public Guid[]? TagIds { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is adjust "billable" / leave it unchanged.
    /// </summary>
    public bool? IsBillable { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is adjust shares / leave it unchanged.
    /// </summary>
    public TimeShareRequest[]? Shares { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is leave desciption as specified for all shares.
    /// </summary>
    public bool? DescribeParts { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is restart at current time.
    /// </summary>
    public DateTimeOffset? Start { get; init; }

    /// <summary>
    /// Default, if <see langword="null"/>, is stay running (not be stopped).
    /// </summary>
    public DateTimeOffset? Stop { get; init; }
}
