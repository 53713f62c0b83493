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
            if (e.Key != Key.Enter || rows.FirstOrDefault(r => !r.Blocked) is not { } row) return;
            e.Handled = true;
            try { await RunAsync(row); }
            catch (Exception error) { owner.Notify(error.Message); }
        };
        Opened += (_, _) => text.Focus();
        Deactivated += (_, _) => Close();
        Render();
    }

    /// <summary>A new timer with the text typed, then the recent entries it matches.</summary>
    public static IEnumerable<QuickRow> Rows(MainWindow owner, string typed)
    {
        var blocked = owner.ReadOnlyOrganization is not null;
        if (typed.Length > 0)
            yield return new QuickRow("start", typed, "New timer", "Start",
                () => owner.StartAsync(new CreateTimeEntryRequest { Description = typed }), Leading: Ui.Icon("IconPlayFilled", "brand"), Blocked: blocked);
        foreach (var entry in owner.Entries.Where(e => e.Stop is not null && e.Description.Contains(typed, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(e => (e.Description, e.ProjectId, e.TaskId)).Take(5))
        {
            var project = owner.Catalog.Project(entry.ProjectId);
            yield return new QuickRow(entry.Id.ToString(), entry.Description.Length == 0 ? "No description" : entry.Description,
                project?.Name ?? "No project", "Continue", () => owner.ContinueAsync(entry), "Recent", Ui.Dot(project?.Color), Blocked: blocked);
        }
    }

    private void Render()
    {
        rows = [.. Rows(owner, text.Text?.Trim() ?? "")];
        list.Children.Clear();
        string? section = null;
        foreach (var row in rows)
        {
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
        if (row.KeepOpen) Render();
        else Close();
    }
}
