using Avalonia.Controls;
using Avalonia.Media;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Desktop;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// The sparkle chips that offer a split, or an earlier start, for an entry. Nothing here
/// writes until someone clicks; the chips appear and disappear as the suggestions do.
/// <see cref="ForEntry"/> shows a suggested split with its parts, and
/// <see cref="DriftChip"/> offers the drift as a question through a menu.
/// </summary>
internal static class SplitChips
{
    /// <summary>
    /// The inline chip under a row's summary, or nothing when the entry has no suggested
    /// split. Clicking it opens the review.
    /// </summary>
    public static Control? ForEntry(MainWindow owner, TimeEntryResponse entry)
    {
        var suggestion = owner.Splits.Suggestion(entry);
        return suggestion is null ? null : Chip(owner, suggestion, entry, () => owner.Splits.ReviewAsync(entry));
    }

    /// <summary>
    /// The chip on the running card: the entry's own suggestion if there is one, else the
    /// drift offer, else a hidden placeholder.
    /// </summary>
    public static Control? ForRunning(MainWindow owner, TimeEntryResponse running) =>
        ForEntry(owner, running) ?? (owner.Splits.Drift(running) is { } drift ? DriftChip(owner, drift) : new Panel { IsVisible = false });

    /// <summary>
    /// The offer to start the running timer earlier, when agents were working before it
    /// started. One click starts the timer at that time; the other project's name appears
    /// only to say whose activity placed the boundary.
    /// </summary>
    public static Control? EarlierStartChip(MainWindow owner, TimeEntryResponse running)
    {
        var offer = owner.Splits.StartEarlier(running);
        if (offer is null) return null;
        var clock = owner.Time.Clock(offer.Start);
        var other = offer.OtherProjectId is { } id ? owner.Catalog.Project(id)?.Name : null;
        var filled = offer.FillsProjectId is { } fid ? owner.Catalog.Project(fid)?.Name : null;
        var label = filled is null ? $"Start at {clock}?" : $"Start {filled} at {clock}?";
        var row = Ui.Row(5, Ui.Centered(Ui.Icon("IconSparkle", "brand", "small")));
        if (other is not null)
        {
            var otherLabel = Ui.Text($"Agents were in {other} since {clock}", ["caption", "secondary"]);
            otherLabel.MaxWidth = 220;
            otherLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(Ui.Centered(otherLabel));
            row.Children.Add(Ui.Centered(Ui.Text("·", ["caption", "secondary"])));
        }
        var text = Ui.Text(label, ["caption", "medium"]);
        text.MaxWidth = 280;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(Ui.Centered(text));
        var tip = filled is null
            ? $"Agents were working {(other is null ? "" : $"in {other} ")}from {clock} with nothing tracked. Click to start the timer at {clock}; its project stays as it is."
            : $"Agents were working in {filled} from {clock} with nothing tracked. Click to start the timer at {clock} on {filled}.";
        var chip = Ui.Spoken(
            Ui.Tip(Ui.Named(Ui.Button(
                row, () => owner.Desktop.TakeAsync(offer), owner.Notify, "chip"), "EarlierStart"), tip),
            label.TrimEnd('?'));
        chip.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return chip;
    }

    public static Button DriftChip(MainWindow owner, DriftOffer offer)
    {
        var title = owner.Splits.Title(offer.Drift);
        var row = Ui.Row(5, Ui.Centered(Ui.Icon("IconSparkle", "brand", "small")),
            Ui.Centered(Ui.Text(title, ["caption", "medium", "mono"])));
        var menu = new MenuFlyout();
        menu.Items.Add(new MenuItem { Header = owner.Splits.Headline(offer.Drift), IsEnabled = false });
        Item(title, () => owner.Desktop.TakeAsync(offer));
        Item("Review…", () => owner.Desktop.ReviewAsync(offer));
        Item("Not now", () => owner.Desktop.NotNowAsync(offer));
        var button = new Button { Content = row, Flyout = menu };
        var chip = Ui.Spoken(Ui.Tip(Ui.Named(Ui.Classed(button, "chip"), "SplitDrift"),
            $"{owner.Splits.Headline(offer.Drift)}. {owner.Splits.Question(offer)}"), $"{title}: {owner.Splits.Headline(offer.Drift)}");
        chip.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return chip;

        void Item(string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception exception) { owner.Notify(exception.Message); }
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// The chip for a suggested split: one colored dot and duration per part, or the
    /// split's title when it stretches. Its tooltip is the evidence behind the split.
    /// </summary>
    public static Button Chip(MainWindow owner, SplitSuggestion suggestion, TimeEntryResponse entry, Func<Task> action)
    {
        var row = Ui.Row(5, Ui.Centered(Ui.Icon("IconSparkle", "brand", "small")));
        if (suggestion.Stretches is null)
        {
            var seconds = SplitAdvisor.PartSeconds(suggestion, entry);
            for (var i = 0; i < suggestion.Parts.Count; i++)
            {
                if (i > 0) row.Children.Add(Ui.Centered(Ui.Text("·", ["caption", "secondary"])));
                row.Children.Add(Ui.Dot(ColorOf(owner, suggestion.Parts[i].Target), 7));
                row.Children.Add(Ui.Centered(Ui.Text(Durations.ShortClock(seconds[i]), ["caption", "medium", "mono"])));
            }
        }
        else row.Children.Add(Ui.Centered(Ui.Text(owner.Splits.Title(suggestion), ["caption", "medium", "mono"])));
        // The automation name carries the summary's separators as a spoken ",".
        var spoken = string.Join(", ", owner.Splits.Summary(suggestion, entry).Split(" · "));
        var chip = Ui.Spoken(Ui.Named(
            Ui.Button(row, action, owner.Notify, "chip"), "SplitSuggestion"),
            suggestion.Stretches is null ? $"Split as agents worked: {spoken}" : $"{owner.Splits.Title(suggestion)}, as agents worked: {spoken}");
        ToolTip.SetTip(chip, EvidenceStrip.Popover(owner, suggestion));
        Avalonia.Automation.AutomationProperties.SetHelpText(chip, EvidenceStrip.Spoken(owner, suggestion));
        chip.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        return chip;
    }

    /// <summary>
    /// A target's tint — the project's own color, or the repository's stable one.
    /// </summary>
    public static string ColorOf(MainWindow owner, SplitTarget target) =>
        target.ProjectId is { } project
            ? owner.Catalog.Project(project)?.Color ?? "#8E8E93"
            : ActivityColors.Of(target.Repository?.Identity ?? "");
}

/// <summary>
/// A stable tint for an identity with no project color of its own, such as a repository:
/// the same key wears the same tint everywhere. FNV-1a over the key's UTF-8 bytes rather
/// than <c>GetHashCode</c>, which is salted per process and would repaint the same key a
/// different color after every restart.
/// </summary>
public static class ActivityColors
{
    private static readonly string[] Palette =
    [
        "#497CC4", "#9470C1", "#BE698B", "#C48245", "#799643", "#3B9A83", "#399CB2", "#BA6858",
    ];

    public static string Of(string key)
    {
        ulong hash = 14695981039346656037;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(key))
        {
            hash ^= b;
            hash *= 1099511628211;
        }
        return Palette[(int)(hash % (ulong)Palette.Length)];
    }
}

/// <summary>
/// The toast offering to split an entry whose time went to more than one project. Keep as
/// is declines this one offer, Review… opens the entry with the split to change it first,
/// and the primary button takes the split.
/// </summary>
public sealed class SplitOfferCard : UserControl
{
    public SplitOfferCard(MainWindow owner, SplitOffer offer)
    {
        var entry = offer.Entry;
        var title = entry.Description.Length == 0 ? "This time" : $"“{entry.Description}”";
        var question = $"{title} went to more than one project";
        var strip = new EvidenceStrip(owner, offer.Suggestion)
        {
            Width = 260, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 3, 0, 0),
        };
        var text = Ui.Stack(2,
            Ui.Text(question, ["strong"]),
            Ui.Text(owner.Splits.Summary(offer.Suggestion, entry), ["secondary", "mono"]),
            strip,
            Ui.Margin(Ui.Text("Also in today's review", ["caption", "tertiary"]), 0, 2, 0, 0));
        var keep = Ui.Tip(Ui.Button("Keep as is", () => owner.Desktop.KeepAsync(offer), owner.Notify), "Leave the entry on one project and stop suggesting a split for it");
        var review = Ui.Tip(Ui.Button("Review…", () => owner.Desktop.ReviewAsync(offer), owner.Notify), "Open the entry with the split, to change it first");
        var take = Ui.Named(Ui.Button(owner.Splits.Title(offer.Suggestion),
            () => owner.Desktop.TakeAsync(offer), owner.Notify, "primary"), "TakeOffer");
        var row = Ui.Columns("Auto,*,Auto", 14, Ui.Centered(Ui.Icon("IconSparkle", "brand", "large")), Ui.Centered(text),
            Ui.Centered(Ui.Row(8, keep, review, take)));
        base.Content = Ui.Named(Ui.Classed(new Border { Child = row, MaxWidth = 680 }, "toast"), "SplitOffer");
    }
}
