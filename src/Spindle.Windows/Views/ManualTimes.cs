using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Windows.Views;

/// <summary>
/// Manual entry for a day: a start and an end time, or a typed duration that sets the end from the
/// start, and "Add" saves the timer's draft there as a finished entry. Changing either time updates
/// the duration. After adding, the draft is cleared, the next start picks up where this one ended,
/// and the end moves to now.
/// </summary>
public sealed class ManualTimes : UserControl
{
    private readonly MainWindow owner;
    private readonly TimerBar bar;
    private readonly DayField day;
    private readonly ClockField start;
    private readonly ClockField end;
    private readonly TextBox duration = Ui.Named(Ui.Classed(new TextBox { Width = 84, HorizontalContentAlignment = HorizontalAlignment.Right, PlaceholderText = "Duration" }, "mono"), "ManualDuration");

    public ManualTimes(MainWindow owner, TimerBar bar)
    {
        this.owner = owner;
        this.bar = bar;
        // One instant feeds both pickers, so the default block is exactly the hour ending now.
        var now = DateTimeOffset.UtcNow;
        day = new DayField(owner.Time.Today(), owner.Rules.FirstOpenDay);
        start = Ui.Spoken(Ui.Named(new ClockField(owner.Time, owner.Time.ClockField(now.AddHours(-1))), "ManualStart"), "Start time");
        end = Ui.Spoken(Ui.Named(new ClockField(owner.Time, owner.Time.ClockField(now)), "ManualEnd"), "End time");
        start.Committed += _ => ShowDuration();
        end.Committed += _ => ShowDuration();
        // Nothing awaits this handler, so the safe wrapper turns a failed add into a notice
        // instead of an unobserved exception.
        end.Submitted += () => _ = AddSafelyAsync();
        duration.LostFocus += (_, _) => ApplyDuration();
        duration.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            ApplyDuration();
            e.Handled = true;
        };
        var add = Ui.Named(Ui.Button("Add", AddAsync, owner.Notify, "primary"), "AddManual");
        Content = Ui.Row(6, day, start, Ui.Centered(Ui.Text("–", "secondary")), end, duration, add);
        ShowDuration();
    }

    /// <summary>The times on the chosen day in the user's time zone, or null while either is missing. Crossing midnight gives tomorrow.</summary>
    private (DateTimeOffset Start, DateTimeOffset End)? Range()
    {
        if (start.Clock is not { } from || end.Clock is not { } to)
            return null;
        var begins = owner.Time.At(day.Day, from);
        var closes = owner.Time.At(day.Day, to);
        // Example: 22:00 to 01:30 on day D gives D 22:00 to D+1 01:30, three and a half hours.
        // Equal times give a zero-length range, not a full day.
        if (closes < begins)
            closes = owner.Time.At(day.Day.AddDays(1), to);
        return (begins, closes);
    }

    private void ShowDuration()
    {
        // Skipped while the duration box has focus so the text being typed is not overwritten.
        if (!duration.IsFocused)
            duration.Text = Range() is { } range ? Durations.Clock((range.End - range.Start).TotalSeconds) : "";
    }

    /// <summary>The typed duration says how long the block is, so it sets the end time from the start.</summary>
    private void ApplyDuration()
    {
        // An unparsable duration or a missing time leaves the end as it was. ShowDuration then
        // rewrites the box, except after Enter, when it still has focus.
        if (Durations.Parse(duration.Text ?? "") is { } length && Range() is { } range)
            end.Text = owner.Time.ClockField(range.Start.AddSeconds(length));
        ShowDuration();
    }

    private async Task AddSafelyAsync()
    {
        try
        {
            await AddAsync();
        }
        catch (Exception error)
        {
            owner.Notify(error.Message);
        }
    }

    private async Task AddAsync()
    {
        // Typed but uncommitted text is committed first so Range reads what the pickers show.
        start.Commit();
        end.Commit();
        if (Range() is not { } range)
            throw new InvalidOperationException("Enter a start and an end time, such as 9:00 and 10:30.");
        if (owner.Rules.IsLocked(day.Day))
            throw new InvalidOperationException(owner.Rules.LockMessage(owner.Time));
        var draft = bar.Draft;
        var description = bar.DraftDescription;
        var project = owner.Catalog.Project(draft.ProjectId);
        var problems = owner.Rules.Missing(description, draft.ProjectId, draft.TaskId, draft.TagIds, false, project);
        if (problems.Count > 0)
            throw new InvalidOperationException(problems[0].Message);
        // End slides to now after the add, so capture the times as pickers last knew them.
        var usedEnd = end.Text;
        await owner.MutateAsync(() => owner.CreateEntryAsync(new CreateTimeEntryRequest
        {
            Id = Guid.NewGuid(),
            Description = description,
            ProjectId = draft.ProjectId,
            TaskId = draft.TaskId,
            TagIds = draft.TagIds,
            IsBillable = draft.IsBillable ?? project?.IsBillable ?? false,
            Start = range.Start,
            Stop = range.End
        }));
        start.Text = usedEnd;
        end.Text = owner.Time.ClockField(DateTimeOffset.UtcNow);
        ShowDuration();
        // Reached only when the save succeeded, so a failed add keeps the draft and both times.
        bar.Clear(draft, description);
    }
}
