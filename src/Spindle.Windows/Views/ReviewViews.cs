using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Activity;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Windows.Views;

/// <summary>
/// The review surfaces outside the day timeline itself: the day header's count chip, the dashboard
/// card that invites a review of recent time, and the drift offer that interrupts once, on the day
/// a timed entry's split stopped fitting the activity the agents saw.
/// </summary>
static class ReviewViews
{
    /// <summary>
    /// How many recent days the dashboard's review card offers to review. History, deliberately, to
    /// a limit: a week of guesses is a chore, while a few days is a habit.
    /// </summary>
    public const int LookBack = 3;

    /// <summary>
    /// The day header's review affordance: a chip reading how many suggestions the day offers,
    /// marked with the app's own icon for machine suggestions so it reads as a suggestion rather
    /// than a warning.
    /// </summary>
    public static Button DayButton(MainWindow owner, int count, ReviewScope scope)
    {
        // The spoken name repeats the count, so screen readers announce the same text the chip
        // shows.
        var button = Ui.Spoken(Ui.Tip(Ui.Named(Ui.Button(
            Ui.Row(4,
                Ui.Centered(Ui.Icon("IconSparkle", "brand", "small")),
                Ui.Centered(Ui.Text($"{count} to review", "caption", "medium", "mono"))),
            () => owner.OpenReviewAsync(scope),
            owner.Notify, "chip", "review"), "ReviewDay"),
            "Review this day's suggestions in one place"), $"{count} to review");
        button.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        return button;
    }

    /// <summary>
    /// The card for reviewing recent time, or null when there is nothing to review or the card
    /// has been dismissed. Looks back up to <see cref="LookBack"/> days before <paramref name="on"/>
    /// (today by default) and offers the most recent day with suggestions, with a button that opens
    /// that day's review. Dismissal is one day's: the next brings it back when there is something
    /// to say then.
    /// </summary>
    public static Avalonia.Controls.Control? Card(MainWindow owner, DateOnly? on = null)
    {
        // There is no card at all while agent logs are off, before any day is read.
        if (!owner.AgentLogsEnabled) return null;
        var today = on ?? owner.Time.Today();
        // Days run from yesterday backwards and never include today: with today the 10th and
        // LookBack 3, they are the 9th, 8th and 7th. The first day with suggestions is the one
        // offered.
        foreach (var day in Enumerable.Range(1, LookBack).Select(i => today.AddDays(-i)))
        {
            var suggestions = owner.Desktop.Review(day);
            if (suggestions.Count == 0) continue;
            // Dismissal is checked only against the day that would be offered, and it hides the
            // card outright rather than falling back to an older day. This string must match the
            // format the Not now handler writes below.
            if (owner.Preferences.ReviewCardDismissed == day.ToString("yyyy-MM-dd")) return null;

            var dismiss = Ui.Tip(Ui.Button("Not now", () =>
            {
                owner.SavePreferences(owner.Preferences with
                {
                    ReviewCardDismissed = day.ToString("yyyy-MM-dd")
                });
                // Redraws so the card goes at once; on that redraw Card returns null for this day.
                owner.RefreshViews();
            }, "subtle"), "Hide this until the next day; the review stays in the day's header");
            var review = Ui.Named(Ui.Button("Review…",
                () => owner.OpenReviewAsync(ReviewScope.Day(day)),
                owner.Notify, "primary"), "ReviewCardOpen");

            var copy = Ui.Stack(1,
                Ui.Text($"{owner.Time.DayHeading(day)}: {suggestions.Count} to review", "strong"),
                Ui.Text(ReviewItem.Breakdown(suggestions), "secondary"));

            var card = Ui.Card(Ui.Columns("Auto,*,Auto", 14,
                Ui.Centered(Ui.Icon("IconSparkle", "brand", "large")),
                Ui.Centered(copy),
                Ui.Centered(Ui.Row(8, dismiss, review))
            ));
            card.Margin = new Thickness(0, 12, 0, 0);
            return Ui.Named(card, "ReviewCard");
        }
        return null;
    }
}

/// <summary>
/// The once-per-entry interruption about an entry whose split no longer fits the activity the
/// agents saw that day: what the entry reads against, and three ways to deal with it.
/// </summary>
public sealed class DriftOfferCard : UserControl
{
    public DriftOfferCard(MainWindow owner, DriftOffer offer)
    {
        var copy = Ui.Stack(2,
            Ui.Text(owner.Splits.Headline(offer.Drift), "strong"),
            Ui.Text(owner.Splits.Question(offer), "secondary", "mono"),
            Ui.Margin(Ui.Text("Also in today's review", "caption", "tertiary"), 0, 2, 0, 0));

        var notNow = Ui.Tip(Ui.Button("Not now",
            () => owner.Desktop.NotNowAsync(offer), owner.Notify), "Leave the entry as it is; nothing more is offered until its split changes");
        var review = Ui.Tip(Ui.Button("Review…",
            () => owner.Desktop.ReviewAsync(offer), owner.Notify), "Open the entry to change its split or times first");
        var take = Ui.Named(Ui.Button(owner.Splits.Title(offer.Drift),
            () => owner.Desktop.TakeAsync(offer), owner.Notify, "primary"), "TakeDrift");

        var card = Ui.Columns("Auto,*,Auto", 14,
            Ui.Centered(Ui.Icon("IconSparkle", "brand", "large")),
            Ui.Centered(copy),
            Ui.Centered(Ui.Row(8, notNow, review, take)));

        // MaxWidth keeps the toast from stretching across a wide window.
        var content = new Avalonia.Controls.Border
        {
            Child = card,
            MaxWidth = 680
        };
        Content = Ui.Named(Ui.Classed(content, "toast"), "DriftOffer");
    }
}
