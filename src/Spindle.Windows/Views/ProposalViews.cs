using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Spindle.Core;

namespace Spindle.Windows.Views;

/// <summary>
/// Views for agent proposals: the banner that invites a review, the dashed
/// "proposed change" rows, and the chip that marks a timeline entry an agent
/// wants to change.
/// </summary>
internal static class ProposalViews
{
    /// <summary>
    /// Proposed content is dashed and tinted so it can never be mistaken for
    /// truth. The tint is the project's own hue at the given opacity.
    /// </summary>
    public static Control Dashed(string? color, double radius, double thickness, double fill)
    {
        var border = new Rectangle { RadiusX = radius, RadiusY = radius, StrokeThickness = thickness,
            StrokeDashArray = [4, 2] };

        // When no project brush comes back for the color, the dashed shape takes its stroke and
        // tint from the brand resources instead.
        if (Ui.ProjectBrush(color, 1) is { } stroke)
        {
            border.Stroke = stroke;
            border.Fill = Ui.ProjectBrush(color, fill);
        }
        else
        {
            Ui.Res(border, Shape.StrokeProperty, "BrandBrush");
            Ui.Res(border, Shape.FillProperty, "BrandTintBrush");
        }
        return border;
    }

    /// <summary>The persistent banner that says agents have proposals.</summary>
    public static Control? Banner(MainWindow owner)
    {
        var pending = owner.Proposals.Pending;
        // With nothing pending there is no banner at all, and callers get null rather than an
        // empty control.
        if (pending.Length == 0) return null;

        // Null clients count as one shared "" value. So proposals that all come from one named
        // client are attributed to that client. If that single client is null the text says "An
        // agent", and two or more distinct clients give "Your agents".
        var clients = pending.Select(p => p.Client ?? "").Distinct().ToArray();
        var who = clients.Length == 1 ? pending[0].Client ?? "An agent" : "Your agents";

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Inlines!.Add(new Avalonia.Controls.Documents.Run
        {
            Text = $"{who} proposed {ProposalReview.Count(pending)}. ",
            FontWeight = FontWeight.SemiBold
        });
        text.Inlines.Add(new Avalonia.Controls.Documents.Run { Text = "Nothing is saved until you add it." });

        // The banner button and each entry chip open the same review.
        var review = Ui.Named(Ui.Button("Review…", owner.ReviewProposalsAsync, owner.Notify, "primary"), "ProposalsReview");

        var grid = Ui.Columns("Auto,*,Auto", 10,
            Ui.Centered(Ui.Icon("IconBot", "brand")),
            text,
            Ui.Centered(review));
        return Ui.Named(Ui.Classed(new Border { Child = grid }, "banner", "brand"), "ProposalBanner");
    }

    /// <summary>A badge for a timeline row an agent proposes changing.</summary>
    public static Control? Chip(MainWindow owner, TimeEntryResponse entry)
    {
        // Only entries with a pending change get a chip. Every other row gets null and shows
        // nothing.
        if (owner.Proposals.ChangeFor(entry.Id) is null) return null;

        var badge = Ui.Spoken(Ui.Tip(Ui.Named(Ui.Button(
            Ui.Row(5,
                Ui.Centered(Ui.Icon("IconBot", "brand", "small")),
                Ui.Centered(Ui.Text("Change proposed", "caption", "medium"))),
            owner.ReviewProposalsAsync,
            owner.Notify, "chip", "proposal"), "ProposalChip"),
            "An agent proposed changing this entry. Review it."),
            "Change proposed. Review it.");
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }
}
