namespace Spindle.Windows.Model;

/// <summary>A reason the review is held.</summary>
public sealed record ReviewHold(string Reason);
