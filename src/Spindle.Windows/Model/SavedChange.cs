using Spindle.Activity;
using Spindle.Core;
using Avalonia.Threading;
using Spindle.Windows;

namespace Spindle.Windows.Model;

/// <summary>The outcome of fixing an interval's bounds: the new start and end, and the time each
/// selected target is carrying.</summary>
public sealed record ReviewResult(
    DateTimeOffset Start,
    DateTimeOffset End,
    IReadOnlyList<(SplitTarget Target, long Seconds)> Parts);

/// <summary>Taking time off an activity: the parts it lands as, and the stretches taken, by project
/// and start.</summary>
public sealed record SplitTake(SplitPart[] Parts, (Guid ProjectId, DateTimeOffset Start)[] Stretches);

/// <summary>A change already written: what to put back if it was a mistake, and which entries came
/// from it (what the undo removes).</summary>
public sealed record SavedChange(TimeEntryResponse? Before, IReadOnlyList<Guid> Added)
{
    /// <summary>The request that would put back the original entry. An entry that was still running
    /// is stopped at the latest stop of the entries the change produced, once all of them have
    /// stopped.</summary>
    public TimeEntryRequest? Restoring(IEnumerable<TimeEntryResponse> now)
    {
        // With no Before the change only added entries, and there is nothing to put back.
        if (Before is null) return null;
        var original = EntryParts.Request(Before);
        // The original entry and the entries the change added, as they stand now.
        var landed = now.Where(e => e.Id == Before.Id || Added.Contains(e.Id)).ToList();
        // A once-running entry gets a stop only when every landed entry has stopped: stops at
        // 10:40 and 11:15 give 11:15. If any is still running, or none remain, it is restored
        // without a stop.
        return Before.Stop is null
            && landed.Count > 0
            && landed.All(e => e.Stop is not null)
                ? original with { Stop = landed.Max(e => e.Stop!.Value) }
                : original;
    }
}

/// <summary>The result of taking a split, which is done in separate steps. If a step fails partway,
/// the earlier steps stay landed. <see cref="Change"/> is what has landed so far, so it can be
/// undone.</summary>
public sealed record SplitTaken(string Notice, SavedChange Change);
