using Spindle.Activity;
using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>
/// A pending offer to split off work a stopped entry had grown past its boundary: shorten
/// the entry to what was worked, then start a fresh note-less entry for the rest — the timer's
/// divider.
/// </summary>
public sealed record DriftOffer(TimeEntryResponse Entry, SplitDrift Drift, string Statement);
