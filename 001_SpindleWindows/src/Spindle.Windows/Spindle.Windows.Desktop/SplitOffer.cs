using Spindle.Activity;
using Spindle.Core;

namespace Spindle.Windows.Desktop;

/// <summary>
/// A pending prompt to split a just-opened entry into its billable part and the part just
/// walked away from.
/// </summary>
public sealed record SplitOffer(TimeEntryResponse Entry, SplitSuggestion Suggestion);
