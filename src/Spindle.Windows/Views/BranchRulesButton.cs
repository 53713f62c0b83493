/*
 * Builds a small link button that shows how many branch rules a repository has, opens the branch
 * rules editor as a dialog, and calls saved only when that dialog's result is true.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Spindle.Activity;

namespace Spindle.Windows.Views;

/// The link to open the per-branch rules for one repository, with the number of rules it has.
internal static class BranchRulesButton
{
    public static Button Create(MainWindow owner, AgentRepository repository, bool @short = false, System.Action? saved = null, Guid? project = null)
    {
        // The count is read once, so the label shows the rules as they were when the button was
        // built.
        var rules = owner.Splits.Rules(repository).Count;
        // With @short and 3 rules the label reads "Branches (3)…"; with no rules the count is left
        // out.
        var label = @short ? (rules > 0 ? $"Branches ({rules})…" : "Branches…") : (rules > 0 ? $"Different projects by branch ({rules})…" : "Different projects by branch…");
        var content = Ui.Row(4, Ui.Centered(Ui.Icon("IconBranch", "small")), Ui.Centered(Ui.Text(label, "caption")));
        return Ui.Tip(Ui.Named(Ui.Button(content, async () =>
        {
            var result = await BranchRulesEditor.ShowAsync(owner, repository, project);
            if (result is true) saved?.Invoke();
        }, owner.Notify, "link"), "BranchRules"),
            "Send the work on some branches of " + repository.Name + " to another project, e.g. acme/* to the client's project");
    }
}
