using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Spindle.Activity;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>Renders a <see cref="SplitSuggestion"/> as the finding that needs a decision: what the work touched, how the split divides it, and the controls that apply it, either as separate entries or as the suggested percentages of one entry.</summary>
public sealed class SuggestionBanner : UserControl
{
    public SuggestionBanner(MainWindow owner, SplitSuggestion suggestion, Action<SplitTake> onTake, Func<Task>? onDismiss, bool separable, Guid? keepTask, bool keepBillable, Guid? tracked, Action refresh)
    {
        // The take is null when the suggestion can't yet be applied, for example while a
        // repository has no project. Every apply button checks it and stays disabled in that case.
        var take = owner.Splits.Take(suggestion, keepTask, keepBillable, tracked);
        // If any place has no project, the parts are counted as places rather than projects,
        // because some are only repositories.
        var evidence = suggestion.Parts.Any(p => p.Target.ProjectId == null) ? $"Agents worked in {suggestion.Parts.Count} places in this time" : $"Agents worked on {suggestion.Parts.Count} projects in this time";

        // The decision: keep the entry as it is, or split it.
        var actions = Ui.Row(6);
        if (onDismiss != null) actions.Children.Add(Ui.Tip(Ui.Button("Keep as is", onDismiss, owner.Notify, "subtle"), "Leave the entry as it is and stop suggesting a split for it"));

        // Where the entry can split, both a split by percent and separate entries are
        // offered; otherwise only the split by percent.
        var separate = separable && suggestion.Stretches != null;
        if (separate)
        {
            var percents = string.Join(" · ", suggestion.Parts.Select(p => p.Percent));
            // Clearing the stretches applies the same take as percentages of one entry instead of
            // separate entries.
            var percent = Ui.Button($"Split {percents}", () => onTake(take with { Stretches = null }));
            percent.IsEnabled = take != null;
            ToolTip.SetTip(percent, take == null ? "Choose a project for each repository first." : "Keep one entry and share its time by percent; nothing is saved until you save.");
            actions.Children.Add(percent);

            // Only one branch runs, so only one button ever carries the "ApplySuggestion" name.
            var entries = Ui.Named(Ui.Button(owner.Splits.Title(suggestion), () => onTake(take), "primary"), "ApplySuggestion");
            // Separate entries need cut points, so this button is enabled only when the take
            // actually carries stretches.
            entries.IsEnabled = take?.Stretches != null;
            ToolTip.SetTip(entries, "Make separate entries, cut where the work moved; nothing is saved until you save.");
            actions.Children.Add(entries);
        }
        else
        {
            var apply = Ui.Named(Ui.Button("Split", () => onTake(take with { Stretches = null }), "primary"), "ApplySuggestion");
            apply.IsEnabled = take != null;
            ToolTip.SetTip(apply, take == null ? "Choose a project for each repository first." : "Split the time as suggested; nothing is saved until you save.");
            actions.Children.Add(apply);
        }

        var header = Ui.Columns("Auto,*,Auto", 8,Ui.Centered(Ui.Icon("IconSparkle", "brand")), Ui.Centered(Ui.Text(evidence, "strong")), actions);

        // What the agents worked on: each place's colour, name, share and time, with a
        // way to link an unlinked repository to a project or to set branch rules.
        var parts = new WrapPanel();
        foreach (var part in suggestion.Parts)
        {
            var name = part.Target.ProjectId is { } id ? owner.Catalog.Project(id)?.Name ?? "Project" : part.Target.Repository?.Name ?? "Repository";
            var prompts = suggestion.Touches.GetValueOrDefault(part.Target);
            // Attention and Unattributed are in milliseconds and are divided by 1000 to get
            // seconds. For example, 5,400,000 + 1,800,000 ms gives 7,200 s. The breakdown tooltip
            // appears only when some time is unattributed.
            var row = Ui.Row(5,Ui.Dot(SplitChips.ColorOf(owner, part.Target), 8),Ui.Text(name, "medium"),Ui.Text($"{part.Percent}%", "secondary", "mono"),Ui.Tip(Ui.Text($"· {Durations.HoursMinutes((part.Attention + part.Unattributed) / 1000d)}", "tertiary", "mono"), part.Unattributed > 0 ? $"{Durations.HoursMinutes(part.Attention / 1000d)} in agent sessions there ({prompts} {(prompts == 1 ? "prompt" : "prompts")}), and {Durations.HoursMinutes(part.Unattributed / 1000d)} the logs don't account for (hatched)" : $"Time in agent sessions there, {prompts} {(prompts == 1 ? "prompt" : "prompts")}"));

            // A repository with no project gets a choice of project beside it.
            if (part.Target.Repository is { } repository && part.Target.ProjectId == null)
            {
                // The button's own action is empty because the picker must be anchored on the
                // button itself, so the click is wired after it exists.
                var link = Ui.Tip(Ui.Button(Ui.Row(4,Ui.Centered(Ui.Icon("IconLink", "small")),Ui.Text("Choose project", "caption")), () => { }, "link"), $"Which project is {repository.Name} for? It is remembered for your account, on the web too.");
                link.Click += (_, _) => PickerList.Show(link, ProjectPicker.Create(owner, null, null, async (project, _) =>
                {
                    // Choosing no project removes the link. Refresh rebuilds the banner with the
                    // new links.
                    if (project is { } chosen) await owner.Splits.LinkAsync(repository, chosen); else await RepositoryLinkButton.UnlinkAsync(owner, repository);
                    refresh();
                }, null, true, $"Which project is {repository.Name} for?", null));
                row.Children.Add(link);
            }
            else if (part.Repositories.FirstOrDefault() is { } linked)
            {
                row.Children.Add(Ui.Centered(Ui.Named(Ui.Tip(Ui.IconButton("IconBranch", $"Different projects by branch in {linked.Name}", async () => { await BranchRulesEditor.ShowAsync(owner, linked, null); refresh(); }, owner.Notify, "subtle"), $"Different projects by branch in {linked.Name}…"), "BannerBranchRules")));
            }
            parts.Children.Add(Ui.Margin(row, 0, 0, 14, 4));
        }

        // Where the work moved between stretches, with the times of the cuts.
        string? reason = null;
        if (separate && suggestion.Stretches is { } stretches)
        {
            // The first stretch starts the entry, so only the starts of later stretches are cuts.
            // Three stretches give two cut times.
            var moved = stretches.Skip(1).Select(s => owner.Time.Clock(DateTimeOffset.FromUnixTimeMilliseconds(s.Start))).ToArray();
            // A single cut names the place the work moved to. Several cuts list only their times,
            // with the last one joined by "and".
            reason = moved.Length == 1 ? $"The work moved to {EvidenceStrip.NameOf(owner, stretches[1].Target)} at {moved[0]}." : $"The work moved at {string.Join(", ", moved[..^1])} and {moved[^1]}.";
        }

        var body = Ui.Stack(8, header, EvidenceStrip.WithTimes(owner, suggestion), parts,reason != null ? Ui.Wrapped(reason, "caption", "secondary") : null);
        Content = Ui.Named(Ui.Classed(new Border { Child = body, Padding = new(12) }, "card"), "SuggestionBanner");
    }
}
