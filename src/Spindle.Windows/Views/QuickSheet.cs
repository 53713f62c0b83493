using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Spindle.Core;
using Spindle.Platform;

namespace Spindle.Windows.Views;

/// <summary>
/// One row in the quick sheet: a leading control, two lines of text and an
/// indicator on the side.
/// </summary>
public sealed record QuickRow(
    string Id,
    string Title,
    string Detail,
    string Primary,
    Func<Task> Run,
    string? Section = null,
    Control? Leading = null,
    string? Meta = null,
    /// <summary>Leave the sheet open after <see cref="Run"/> finishes.</summary>
    bool KeepOpen = false,
    bool Blocked = false);

/// <summary>
/// The quick entry: type what you work on, then start it as a new timer or continue a recent
/// entry that matches. Enter takes the first row; Escape or leaving the sheet closes it.
/// </summary>
public sealed class QuickSheet : Window
{
    private readonly MainWindow owner;
    private readonly TextBox text = Ui.Named(new TextBox { PlaceholderText = "What are you working on?" }, "QuickText");
    private readonly StackPanel list = new() { Spacing = 1 };
    private List<QuickRow> rows = [];

    public QuickSheet(MainWindow owner)
    {
        this.owner = owner;
        Title = "Quick entry";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Ui.Res(this, BackgroundProperty, "FlyoutBackgroundBrush");
        Content = Ui.Res(new Border { Child = Ui.Stack(8, text, list), BorderThickness = new(1), Padding = new(12) }, Border.BorderBrushProperty, "FlyoutStrokeBrush");
        text.TextChanged += (_, _) => Render();
        text.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            // Enter takes the first row that is not blocked. With no such row, the key is left
            // unhandled.
            if (e.Key != Key.Enter || rows.FirstOrDefault(r => !r.Blocked) is not { } row) return;
            e.Handled = true;
            // The handler is async void, so a failure is reported here rather than left to escape
            // from the event.
            try { await RunAsync(row); }
            catch (Exception error) { owner.Notify(error.Message); }
        };
        Opened += (_, _) => text.Focus();
        // Switching to any other window dismisses the sheet.
        Deactivated += (_, _) => Close();
        Render();
    }

    /// <summary>A new timer with the text typed, then the recent entries it matches.</summary>
    public static IEnumerable<QuickRow> Rows(MainWindow owner, string typed)
    {
        // In a read-only organization the rows are still listed, but disabled.
        var blocked = owner.ReadOnlyOrganization is not null;
        var (description, named, start) = Read(owner, typed);
        // The start row needs something typed. Only "@Acme" still gives a timer, with no
        // description.
        if (typed.Length > 0)
            yield return new QuickRow("start", description.Length == 0 ? "No description" : description,
                string.Join(" · ", new[] { "New timer", named?.Name, start is { } at ? "since " + owner.Time.Clock(at) : null }.OfType<string>()), "Start",
                () => owner.StartAsync(new CreateTimeEntryRequest { Description = description, ProjectId = named?.Id, IsBillable = named?.IsBillable, Start = start }),
                Leading: Ui.Icon("IconPlayFilled", "brand"), Blocked: blocked);
        // Matches on the description left after parsing, so an empty one lists every stopped
        // entry. Duplicates of the same description, project and task collapse, up to five rows.
        foreach (var entry in owner.Entries.Where(e => e.Stop is not null && e.Description.Contains(description, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(e => (e.Description, e.ProjectId, e.TaskId)).Take(5))
        {
            var project = owner.Catalog.Project(entry.ProjectId);
            yield return new QuickRow(entry.Id.ToString(), entry.Description.Length == 0 ? "No description" : entry.Description,
                project?.Name ?? "No project", "Continue", () => owner.ContinueAsync(entry), "Recent", Ui.Dot(project?.Color), Blocked: blocked);
        }
    }

    /// <summary>
    /// "Review PR @Acme since 9:40": the project named after @ (an unknown name stays in the text), the start
    /// after "since", read as a start field reads it, and what remains as the description.
    /// </summary>
    private static (string Description, ProjectResponse? Project, DateTimeOffset? Start) Read(MainWindow owner, string typed)
    {
        ProjectResponse? project = null;
        // Longest names are tried first so "@Acme Labs" wins over "@Acme". Only the first match is
        // taken out of the text.
        foreach (var candidate in owner.Catalog.Projects.Where(p => p.ArchivedAt is null).OrderByDescending(p => p.Name.Length))
        {
            // Whitespace or the text's edge must sit on both sides, so "me@Acme" and "@Acmex" do
            // not match.
            var named = Regex.Match(typed, $@"(?<!\S)@{Regex.Escape(candidate.Name)}(?!\S)", RegexOptions.IgnoreCase);
            if (!named.Success) continue;
            (project, typed) = (candidate, typed.Remove(named.Index, named.Length));
            break;
        }
        DateTimeOffset? start = null;
        // Takes one token plus an optional am or pm, so "since 9:40 pm" captures "9:40 pm". An
        // unreadable time leaves the words in the description.
        var since = Regex.Match(typed, @"(?<!\S)since\s+(\S+(?:\s*[ap]\.?m\.?)?)(?!\S)", RegexOptions.IgnoreCase);
        if (since.Success && owner.Time.ReadStartField(since.Groups[1].Value) is { } at)
            (start, typed) = (at, typed.Remove(since.Index, since.Length));
        // Closes the gaps the removals leave: "Review @Acme PR" becomes "Review  PR", then "Review
        // PR".
        return (Regex.Replace(typed, @"\s+", " ").Trim(), project, start);
    }

    private void Render()
    {
        // Rebuilt on every keystroke from the trimmed text.
        rows = [.. Rows(owner, text.Text?.Trim() ?? "")];
        list.Children.Clear();
        string? section = null;
        foreach (var row in rows)
        {
            // A header is added only where the section changes. Rows without a section get none.
            if (row.Section is { } header && header != section) list.Children.Add(Ui.Margin(Ui.Text(header, "sectionHeader"), 6, 6, 0, 2));
            section = row.Section;
            var button = Ui.Button(Ui.Columns("Auto,*,Auto", 10, row.Leading is { } leading ? Ui.Centered(leading) : null,
                Ui.Stack(1, Ui.Text(row.Title), Ui.Text(row.Detail, "caption", "secondary")),
                Ui.Centered(Ui.Text(row.Meta ?? row.Primary, "caption", "secondary"))), () => RunAsync(row), owner.Notify, "row");
            button.IsEnabled = !row.Blocked;
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            list.Children.Add(Ui.Named(button, "Quick" + row.Id));
        }
    }

    private async Task RunAsync(QuickRow row)
    {
        await row.Run();
        // If Run throws, neither branch runs and the sheet stays open.
        if (row.KeepOpen) Render();
        else Close();
    }
}
