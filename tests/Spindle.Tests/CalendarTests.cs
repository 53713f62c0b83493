/*
 * Checks the headless calendar against the server. Two one-hour entries and a running one are
 * created through the API. After a refresh the calendar must show one tile each, on the right
 * days. Then the Planning tile is dragged with the mouse, and the server must hold times one day
 * and one hour later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Spindle.Core;
using Spindle.Windows.Model;
using Spindle.Windows.Views.Shell;

namespace Spindle.Tests;

public sealed class CalendarTests
{
    [AvaloniaFact]
    public async Task EntriesShowOnTheirDaysAndADragMovesOneOnTheServer()
    {
        await using var desk = await Desk.SignedInAsync();
        var window = desk.Window;
        var time = window.Time;
        // The days of the week that contains today, days[0] being its first.
        var days = time.Week(time.Today());
        // A one-hour entry starting on the hour on the given day.
        Task<TimeEntryResponse> Add(string description, DateOnly day, int hour) =>
            window.Api!.CreateTimeEntryAsync(window.WorkspaceId, new CreateTimeEntryRequest
            {
                Description = description, TagIds = [], Start = time.At(day, hour, 0), Stop = time.At(day, hour + 1, 0),
            });
        var planning = await Add("Planning", days[0], 9);
        var review = await Add("Review", days[3], 13);
        // A running entry is read with the range and as the current one: it shows once.
        var running = await window.Api!.CreateTimeEntryAsync(window.WorkspaceId,
            new CreateTimeEntryRequest { Description = "Writing", TagIds = [], Start = time.StartOf(time.Today()) });
        await window.RefreshSafelyAsync();
        await window.NavigateSafelyAsync(Section.Calendar);

        // Each tile's Tag holds its DaySegment, which links it to its entry and day.
        Border[] Tiles() => [.. window.GetVisualDescendants().OfType<Border>().Where(b => b.Name == "CalendarEntry")];
        DaySegment Segment(Guid id) => Tiles().Select(b => (DaySegment)b.Tag!).Single(s => s.Entry.Id == id);
        await Desk.Until(() => Tiles().Length == 3);
        Assert.Equal(days[0], Segment(planning.Id).Day);
        Assert.Equal(days[3], Segment(review.Id).Day);
        Assert.Equal(time.Today(), Segment(running.Id).Day);

        // Taken by its middle, one column right and an hour down: a day and an hour later.
        var tile = Tiles().Single(b => b.Tag is DaySegment s && s.Entry.Id == planning.Id);
        // The middle of the tile, in window coordinates, since the mouse events are raised on the
        // window.
        var from = tile.TranslatePoint(new Point(tile.Bounds.Width / 2, tile.Bounds.Height / 2), window)!.Value;
        // One column is a seventh of the week area's width, and 48 pixels down is one hour;
        // Planning, 9:00 to 10:00 on days[0], should become 10:00 to 11:00 on days[1].
        var to = from + new Point(((Control)tile.Parent!).Bounds.Width / 7, 48);
        window.MouseDown(from, MouseButton.Left);
        // A move halfway along before the final position, so the drag passes through a point
        // between the two.
        window.MouseMove((from + to) / 2);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        // The tile moves first, then the server copy is read to confirm the change was saved.
        await Desk.Until(() => Segment(planning.Id).Day == days[1]);
        var moved = await window.Api!.GetTimeEntryAsync(window.WorkspaceId, planning.Id);
        Assert.Equal(time.At(days[1], 10, 0), moved!.Start);
        Assert.Equal(time.At(days[1], 11, 0), moved.Stop);
    }
}
