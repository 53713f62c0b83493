using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>The Reports page's frame, and the tables of the detailed, weekly and summary reports.</summary>
public sealed partial class ReportsView
{
    public ReportsView(MainWindow owner)
    {
        this.owner = owner;
        // SwitchKind casts the picked index straight to ReportKind, so the tabs must stay in that
        // enum's order. Starting on index 0 matches Kind's default value.
        tabs = new Segmented([("Summary", "Summary"), ("Detailed", "Detailed"), ("Weekly", "Weekly")], 0, SwitchKind);
        period = Ui.Named(Ui.Classed(new Button(), "field"), "Period");
        period.Click += OpenPeriodMenu;
        filters = new WrapPanel();
        content = Ui.Stack(16);
        description = Ui.Named(new TextBox { PlaceholderText = "Description", Width = 180 }, "FilterDescription");
        // Changing a filter rebuilds the bar the box sits in, which takes the focus from it: typing goes on there.
        description.TextChanged += (_, _) => { Changed(); description.Focus(); };
        // One load runs 400 ms after the last change. Changed restarts the timer each time.
        debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        debounce.Tick += DebounceElapsed;

        var export = Ui.Named(new Button { Content = Ui.Labeled("IconArrowDownload", "Export"), Flyout = ExportMenu() }, "Export");
        var dates = Ui.Row(4,
            Ui.IconButton("IconChevronLeft", "Previous period", PreviousPeriod, "small").Centered(), period,
            Ui.IconButton("IconChevronRight", "Next period", NextPeriod, "small").Centered());
        var header = Ui.Stack(14,
            Ui.Columns("*,Auto", 12, Ui.Text("Reports", "title").Centered(), export),
            Ui.Row(12, tabs, dates),
            filters);
        var body = Ui.Stack(16, header, content);
        body.Margin = new Thickness(32, 20, 32, 32);
        Content = new ScrollViewer { Content = body };
        // The custom range's two calendars side by side are wider than a flyout is by default.
        Styles.Add(new Style(x => x.OfType<FlyoutPresenter>()) { Setters = { new Setter(MaxWidthProperty, double.PositiveInfinity) } });
    }

    /// <summary>Each entry of the period, a page at a time, sorted as its headers say.</summary>
    private void ShowDetailed(DetailedReport report)
    {
        content.Children.Clear();
        content.Children.Add(Totals(report.Totals, report.Currency));
        if (report.Entries.Length == 0)
        {
            content.Children.Add(Ui.Card(Empty(EmptyText("No time entries in this period"))));
            return;
        }

        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,2*,2*,Auto,Auto,Auto"), ColumnSpacing = 12, RowSpacing = 8 };
        void Add(Control cell, int row, int column) => table.Children.Add(Ui.At(cell, column, row));
        table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Add(SortHeader("Description", ReportSort.Description), 0, 0);
        // Admins get a member column, and the project moves to the third. Others see the project,
        // then tags. Tags pass no sort, so that header is plain text.
        Add(SortHeader(owner.IsAdmin ? "Member" : "Project", owner.IsAdmin ? ReportSort.User : ReportSort.Project), 0, 1);
        Add(SortHeader(owner.IsAdmin ? "Project" : "Tags", owner.IsAdmin ? ReportSort.Project : null), 0, 2);
        Add(SortHeader("Date", ReportSort.Date), 0, 3);
        Add(SortHeader("Duration", ReportSort.Duration, true), 0, 4);
        Add(SortHeader("Amount", ReportSort.Earned, true), 0, 5);
        var row = 1;
        foreach (var entry in report.Entries)
        {
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Built once and placed in the second or third column, depending on the role. A task
            // name only shows after a project name.
            var project = Ui.Row(6, Ui.Dot(entry.ProjectColor, 8),
                Ui.Text(entry.ProjectName is null ? "No project" : entry.ProjectName + (entry.TaskName is null ? "" : " · " + entry.TaskName),
                    entry.ProjectName is null ? "secondary" : ""));
            Add(Ui.Text(entry.Description.Length == 0 ? "No description" : entry.Description, entry.Description.Length == 0 ? "secondary" : "").Centered(), row, 0);
            Add(owner.IsAdmin ? Ui.Text(entry.UserName).Centered() : project.Centered(), row, 1);
            Add(owner.IsAdmin ? project.Centered() : Ui.Text(string.Join(", ", entry.Tags), "secondary").Centered(), row, 2);
            // The date uses a fixed culture, so it reads the same whatever the machine's settings.
            Add(Ui.Text(owner.Time.Day(entry.Start).ToString("d MMM yyyy", BritishEnglish.Culture) + " · " + owner.Time.Span(entry.Start, entry.Stop), "secondary", "mono").Centered(), row, 3);
            Add(Right(Ui.Text(Duration(entry.Seconds), "mono")), row, 4);
            // An entry with no amount shows a dash rather than zero.
            Add(Right(Ui.Text(entry.Amount is { } amount ? ReportFormat.Money(amount, report.Currency) : "—", "secondary", "mono")), row, 5);
            row++;
        }

        // Ceiling division: 120 entries at 50 a page gives (120 + 49) / 50 = 3 pages. No entries
        // still gives one page, and a page size of zero counts as one.
        var pages = Math.Max(1, (report.TotalCount + report.PageSize - 1) / Math.Max(1, report.PageSize));
        var previous = Ui.Button("Previous", PreviousPage);
        previous.IsEnabled = report.Page > 1;
        var next = Ui.Button("Next", NextPage);
        next.IsEnabled = report.Page < pages;
        var pager = Ui.Row(8, Ui.Text($"Page {report.Page} of {pages} · {report.TotalCount} entries", "secondary").Centered(), previous, next);
        pager.HorizontalAlignment = HorizontalAlignment.Right;
        content.Children.Add(CardWith("Entries", null, Ui.Stack(12, table, pager)));
    }

    /// <summary>A week as a grid: a row per project, client, member or whatever it is grouped by, a column per day.</summary>
    private void ShowWeekly(WeeklyReport report)
    {
        content.Children.Clear();
        content.Children.Add(Totals(report.Totals, report.Currency));
        var groupBy = Choice(Enum.GetValues<ReportGrouping>(), WeeklyGroupBy, value => { WeeklyGroupBy = value; Changed(); }, Grouping);
        if (report.Rows.Length == 0)
        {
            content.Children.Add(CardWith("Week", groupBy, Empty(EmptyText("No time tracked in this week"))));
            return;
        }

        // A star column for the names, then an Auto column per day and one for the total. Seven
        // days give "*" followed by eight ",Auto".
        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("*" + string.Concat(Enumerable.Repeat(",Auto", report.Days.Length + 1))), ColumnSpacing = 16, RowSpacing = 8 };
        void Add(Control cell, int row, int column) => table.Children.Add(Ui.At(cell, column, row));
        // The header row, one row per line, then the totals row: three lines make five rows.
        for (var row = 0; row < report.Rows.Length + 2; row++) table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Add(Ui.Text(Grouping(WeeklyGroupBy), "caption", "medium", "secondary"), 0, 0);
        for (var day = 0; day < report.Days.Length; day++)
            Add(Right(Ui.Text(report.Days[day].ToString("ddd d", BritishEnglish.Culture), "caption", "medium", "secondary")), 0, day + 1);
        Add(Right(Ui.Text("Total", "caption", "medium", "secondary")), 0, report.Days.Length + 1);
        for (var index = 0; index < report.Rows.Length; index++)
        {
            var line = report.Rows[index];
            Add(Ui.Row(6, Ui.Dot(ReportFormat.Color(line.Key, line.Color, index), 8), Ui.Text(line.Name)).Centered(), index + 1, 0);
            // Days with nothing tracked show a dimmed dash rather than a zero duration.
            for (var day = 0; day < line.Days.Length; day++)
                Add(Right(Ui.Text(line.Days[day] == 0 ? "—" : Duration(line.Days[day]), line.Days[day] == 0 ? "tertiary" : "", "mono")), index + 1, day + 1);
            Add(Right(Ui.Text(Duration(line.Seconds), "strong", "mono")), index + 1, report.Days.Length + 1);
        }
        var last = report.Rows.Length + 1;
        Add(Ui.Text("Total", "strong"), last, 0);
        for (var day = 0; day < report.DayTotals.Length; day++)
            Add(Right(Ui.Text(Duration(report.DayTotals[day]), "strong", "mono")), last, day + 1);
        // The grand total comes from the report's totals, not from adding up the days here.
        Add(Right(Ui.Text(Duration(report.Totals.Seconds), "strong", "mono")), last, report.Days.Length + 1);
        content.Children.Add(CardWith("Week", groupBy, table));
    }

    /// <summary>The summary's groups beside the donut, each with its share; a group opens to its sub-groups.</summary>
    private Control GroupTable(SummaryReport report, string[] colors)
    {
        var total = report.Totals.Seconds;
        var rows = Ui.Stack(6);
        for (var index = 0; index < report.Groups.Length; index++)
        {
            var group = report.Groups[index];
            // Read when the table is built. A click changes the set and rebuilds the whole summary
            // from this same report, with no new request. Keys stay in the set across reloads, so
            // a group that comes back with the same key stays open.
            var open = expanded.Contains(group.Key);
            var name = Ui.Stack(0, Ui.Text(group.Name), group.Detail is null ? null : Ui.Text(group.Detail, "caption", "secondary"));
            var line = Ui.Columns("Auto,*,Auto,160", 10,
                Ui.Dot(colors[index], 9), name.Centered(), Right(Ui.Text(Duration(group.Seconds), "mono")), Share(group.Seconds, total, 1));
            var row = new Button { Content = line, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            Ui.Named(Ui.Classed(row, "subtle"), "Group");
            row.Click += (_, _) =>
            {
                // A group with no sub-groups never opens.
                if (group.SubGroups.Length == 0) return;
                if (!expanded.Remove(group.Key)) expanded.Add(group.Key);
                ShowSummary(report);
            };
            rows.Children.Add(row);
            if (!open) continue;
            foreach (var sub in group.SubGroups)
                rows.Children.Add(Ui.Margin(Ui.Columns("*,Auto,160", 10,
                    Ui.Text(sub.Name, "secondary").Centered(), Right(Ui.Text(Duration(sub.Seconds), "secondary", "mono")),
                    Share(sub.Seconds, group.Seconds, 0.5)), 28, 0, 8, 0));
        }
        return rows;
    }
}
