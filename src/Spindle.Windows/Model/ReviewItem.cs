using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Desktop;

namespace Spindle.Windows.Model;

/// <summary>One Review attention item: a split, a split change, or an untracked
/// stretch.</summary>
public abstract record ReviewItem
{
    public sealed record Split(SplitOffer Offer) : ReviewItem;

    /// <summary>
    /// A drift's id includes its statement's parts key. Once the entry's parts change it is a new
    /// item, and earlier put-offs and done marks no longer apply to it.
    /// </summary>
    public sealed record Drift(DriftOffer Offer) : ReviewItem;

    public sealed record Untracked(UntrackedBlock Block) : ReviewItem;

    /// <summary>Stable row identity: an entry for a change proposal, (day, minute)
    /// for an untracked block.</summary>
    public string Id => this switch
    {
        Split s => $"split|{s.Offer.Entry.Id}",
        Drift d => $"drift|{d.Offer.Entry.Id}|{d.Offer.Statement}",
        Untracked u => "untracked|" + u.Block.Id,
        _ => "",
    };

    /// <summary>
    /// Split suggestions keep their times as Unix milliseconds.
    /// </summary>
    public DateTimeOffset Start => this switch
    {
        Split s => DateTimeOffset.FromUnixTimeMilliseconds(s.Offer.Suggestion.Start),
        Drift d => d.Offer.Entry.Start,
        Untracked u => u.Block.Start,
        _ => default,
    };

    /// <summary>
    /// A drift ends at its entry's stop only when that is after the start. A running entry, or one
    /// stopped at or before its start, gives a zero-length item.
    /// </summary>
    public DateTimeOffset End => this switch
    {
        Split s => DateTimeOffset.FromUnixTimeMilliseconds(s.Offer.Suggestion.End),
        Drift d => d.Offer.Entry.Stop is { } stop && stop > d.Offer.Entry.Start ? stop : d.Offer.Entry.Start,
        Untracked u => u.Block.End,
        _ => default,
    };

    /// <summary>
    /// Untracked blocks have no entry, so this is null for them.
    /// </summary>
    public TimeEntryResponse? Entry => this switch
    {
        Split s => s.Offer.Entry,
        Drift d => d.Offer.Entry,
        _ => null,
    };

    /// <summary>Whether the item can be taken as is: a split only when every part is
    /// definite, a split change always, an untracked stretch when it has any
    /// project.</summary>
    public bool IsTakeable => this switch
    {
        Split s => s.Offer.Suggestion.Parts.All(p => p.HasTarget),
        Drift => true,
        Untracked u => u.Block.Stretch.Projects.Count > 0,
        _ => false,
    };

    public static string Breakdown(IReadOnlyList<ReviewItem> items)
    {
        int splits = items.Count(i => i is Split),
            drifts = items.Count(i => i is Drift),
            untracked = items.Count(i => i is Untracked);

        // Kinds with no items are left out, so the result reads like "2 splits, 1 untracked
        // stretch". An empty list gives "".
        return string.Join(", ", new[]
        {
            splits == 1 ? "1 split" : splits > 0 ? $"{splits} splits" : null,
            drifts == 1 ? "1 split change" : drifts > 0 ? $"{drifts} split changes" : null,
            untracked == 1 ? "1 untracked stretch" : untracked > 0 ? $"{untracked} untracked stretches" : null,
        }.OfType<string>());
    }
}
