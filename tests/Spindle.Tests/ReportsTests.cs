/*
 * Checks how report periods resolve to day ranges and how the reports page and weekly export add
 * up tracked time. DayRange.Resolve, Month, Week and Shifted are tested as pure calculations on
 * fixed days. The page test signs in through Desk and tracks entries through the API around the
 * current week. It then opens Reports from the shell and reads totals from named text blocks until
 * the view has refreshed. The weekly table and its spreadsheet export are then checked against the
 * same entries.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views;
using Spindle.Windows.Views.Shell;

namespace Spindle.Tests;

/// <summary>
/// In the theory data, weekStart is a DayOfWeek number, so 1 starts weeks on Monday and 0 on
/// Sunday. With Monday starts, a Sunday belongs to the week that began six days earlier. With
/// Sunday starts, the week opens on that Sunday. Custom with no range given resolves like ThisWeek.
/// </summary>
public sealed class ReportsTests
{
    // Monday 7 Dec 2026 starts a week; Friday 1 Jan 2027 follows a year end.
    [Theory]
    [InlineData("2026-12-07", 1, ReportPeriod.Yesterday, "2026-12-06", "2026-12-06")]
    [InlineData("2026-12-07", 1, ReportPeriod.ThisWeek, "2026-12-07", "2026-12-13")]
    [InlineData("2026-12-07", 1, ReportPeriod.LastWeek, "2026-11-30", "2026-12-06")]
    [InlineData("2026-12-06", 1, ReportPeriod.ThisWeek, "2026-11-30", "2026-12-06")]
    [InlineData("2026-12-06", 0, ReportPeriod.ThisWeek, "2026-12-06", "2026-12-12")]
    [InlineData("2027-01-01", 1, ReportPeriod.Today, "2027-01-01", "2027-01-01")]
    [InlineData("2027-01-01", 1, ReportPeriod.Yesterday, "2026-12-31", "2026-12-31")]
    [InlineData("2027-01-01", 1, ReportPeriod.ThisWeek, "2026-12-28", "2027-01-03")]
    [InlineData("2027-01-01", 1, ReportPeriod.LastWeek, "2026-12-21", "2026-12-27")]
    [InlineData("2027-01-01", 1, ReportPeriod.ThisMonth, "2027-01-01", "2027-01-31")]
    [InlineData("2027-01-01", 1, ReportPeriod.LastMonth, "2026-12-01", "2026-12-31")]
    [InlineData("2027-01-01", 1, ReportPeriod.ThisYear, "2027-01-01", "2027-12-31")]
    [InlineData("2027-01-01", 1, ReportPeriod.LastYear, "2026-01-01", "2026-12-31")]
    [InlineData("2027-01-01", 1, ReportPeriod.Custom, "2026-12-28", "2027-01-03")]
    public void EachPeriodCoversItsDays(string today, int weekStart, ReportPeriod period, string from, string to) =>
        Assert.Equal(new DayRange(DateOnly.Parse(from), DateOnly.Parse(to)), DayRange.Resolve(period, null, DateOnly.Parse(today), weekStart));

    [Fact]
    public void StepsKeepThePeriodsShape()
    {
        // Month takes any day inside a month and returns that month's first to last day.
        var december = DayRange.Month(new(2026, 12, 10));
        Assert.Equal(new DayRange(new(2027, 1, 1), new(2027, 1, 31)), december.Shifted(1));
        // Shifting the January range again gives all of February, 28 days, so a step moves by
        // whole months rather than by the range's length of 31 days.
        Assert.Equal(new DayRange(new(2027, 2, 1), new(2027, 2, 28)), december.Shifted(1).Shifted(1));
        Assert.Equal(new DayRange(new(2025, 1, 1), new(2025, 12, 31)), new DayRange(new(2026, 1, 1), new(2026, 12, 31)).Shifted(-1));
        // A week that crosses a year end shifts by seven days to the next week.
        Assert.Equal(new DayRange(new(2026, 12, 28), new(2027, 1, 3)), DayRange.Week(new(2026, 12, 24), 1).Shifted(1));
    }

    [AvaloniaFact]
    public async Task SummaryAndWeeklySumTheEntriesAndTheExportIsWrittenToAFile()
    {
        await using var desk = await Desk.SignedInAsync();
        var (window, api) = (desk.Window, desk.Window.Api!);
        var website = await api.CreateProjectAsync(window.WorkspaceId, new() { Name = "Website", Color = "#0b83d9", IsBillable = true, HourlyRate = 100 });
        // Entries are placed relative to the current week, so ThisWeek picks them up on any run.
        var week = DayRange.Week(window.Time.Today(), window.WeekStart);
        async Task Track(DateOnly day, int minutes, Guid? project)
        {
            var start = window.Time.StartOf(day).AddHours(9);
            await api.CreateTimeEntryAsync(window.WorkspaceId, new() { Description = "Work", ProjectId = project, Start = start, Stop = start.AddMinutes(minutes) });
        }
        // 150 billable minutes on the first day at rate 100 give 2.5 × 100 = 250 in Amount. The 20
        // minutes with no project on day two bring the total to 2:50:00. The hour on the day
        // before the week must not count.
        await Track(week.From, 150, website.Id);
        await Track(week.From.AddDays(1), 20, null);
        await Track(week.From.AddDays(-1), 60, website.Id);

        await window.GetVisualDescendants().OfType<ShellView>().Single().NavigateAsync(Section.Reports);
        var view = window.GetVisualDescendants().OfType<ReportsView>().Single();
        // Tiles are named Total plus the tile name, so Shown("Total") reads the block named
        // TotalTotal.
        string? Shown(string tile) => desk.Find<TextBlock>("Total" + tile)?.Text;

        view.Choose(ReportPeriod.ThisWeek);
        await Desk.Until(() => Shown("Total") == "2:50:00");
        Assert.Equal(("2:30:00", "€250.00"), (Shown("Billable"), Shown("Amount")));
        Assert.Single(view.GetVisualDescendants().OfType<Donut>());
        // Filtering to billable drops the 20 minutes with no project, leaving 2:30:00. Changed
        // reloads the report, and null restores the unfiltered state for the weekly view that
        // follows.
        view.Billable = true;
        view.Changed();
        await Desk.Until(() => Shown("Total") == "2:30:00");
        view.Billable = null;

        view.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Weekly").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The weekly table is recognised by its nine columns: a label, seven days and a total.
        Grid? Table() => view.GetVisualDescendants().OfType<Grid>().SingleOrDefault(g => g.ColumnDefinitions.Count == 9);
        await Desk.Until(() => Table() is not null && Shown("Total") == "2:50:00");
        var table = Table()!;
        // The last row holds the per-day totals: 2:30:00 on the first day, 0:20:00 on the second,
        // zeros for the other days and 2:50:00 as the grand total.
        Assert.Equal(["Total", "2:30:00", "0:20:00", "0:00:00", "0:00:00", "0:00:00", "0:00:00", "0:00:00", "2:50:00"],
            table.Children.Where(c => Grid.GetRow(c) == table.RowDefinitions.Count - 1).OrderBy(Grid.GetColumn).Select(c => ((TextBlock)c).Text));

        var export = await api.ExportWeeklyReportAsync(window.WorkspaceId, view.WeeklyRequest(), "xlsx");
        var path = Path.Combine(desk.Folder, export.FileName);
        await File.WriteAllBytesAsync(path, export.Content);
        using var book = new XLWorkbook(path);
        // In the first sheet, the project name is expected at row 2, column 1, and the grand total
        // at row 4, column 9, matching the table's total column.
        Assert.Equal(("Website", "2:50:00"), (book.Worksheet(1).Cell(2, 1).GetString(), book.Worksheet(1).Cell(4, 9).GetString()));
    }
}
