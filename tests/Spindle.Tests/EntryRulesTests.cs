/*
 * Checks the pure parsing and rule helpers that the timer and editors use, with no window or
 * server. Each test names inputs and the exact values expected: typed clock times and durations,
 * percentage shares, workspace requirements and locks, and an entry's parts.
 */
using Spindle.Core;
using Spindle.Windows.Model;

namespace Spindle.Tests;

/// <summary>The rules the timer, the editor and manual time rest on: typed times and durations, shares, workspace rules, parts.</summary>
public sealed class EntryRulesTests
{
    /// <summary>
    /// Three or four digits split into hours and minutes, "2h45" is read as a clock time, and "12
    /// am" is midnight.
    /// </summary>
    [Theory]
    [InlineData("930", 9, 30)]
    [InlineData("09:30", 9, 30)]
    [InlineData("2.45 pm", 14, 45)]
    [InlineData("2h45", 2, 45)]
    [InlineData("12 am", 0, 0)]
    [InlineData("17", 17, 0)]
    [InlineData("2:4", 2, 4)]
    public void ClockTimeReadsTheTypedForms(string typed, int hours, int minutes) =>
        Assert.Equal(new ClockTime(hours, minutes), ClockTime.Parse(typed));

    /// <summary>
    /// Hours past 23, minutes past 59, "pm" after an hour above 12, and three digit hours are all
    /// refused with null.
    /// </summary>
    [Theory]
    [InlineData("25:99")]
    [InlineData("9:75")]
    [InlineData("13 pm")]
    [InlineData("123:00")]
    [InlineData("soon")]
    public void ClockTimeRefusesWhatIsNoTime(string typed) => Assert.Null(ClockTime.Parse(typed));

    [Fact]
    public void ClockTimeShowsAndStepsAroundTheClock()
    {
        // Field(true) gives the 12-hour form, where noon shows as "12:00 pm".
        Assert.Equal(("09:05", "9:05 am", "12:00 pm"), (new ClockTime(9, 5).Field(false), new ClockTime(9, 5).Field(true), new ClockTime(12, 0).Field(true)));
        // Adding wraps past midnight: 23:55 plus 15 minutes is 00:10.
        Assert.Equal(new ClockTime(0, 10), new ClockTime(23, 55).Adding(15));
    }

    /// <summary>
    /// A bare number is minutes ("90" is 5400 seconds), a decimal is hours with a point or a comma,
    /// and "1:75" is refused because 75 is not a minute value.
    /// </summary>
    [Theory]
    [InlineData("1:30", 5400)]
    [InlineData("1:30:15", 5415)]
    [InlineData("1.5", 5400)]
    [InlineData("1,5h", 5400)]
    [InlineData("90", 5400)]
    [InlineData("45m", 2700)]
    [InlineData("1h30m", 5400)]
    [InlineData("1:75", null)]
    [InlineData("an hour", null)]
    public void DurationsReadTheTypedForms(string typed, int? seconds) => Assert.Equal(seconds, (int?)Durations.Parse(typed));

    [Fact]
    public void SharesAlwaysMakeAHundred()
    {
        // Three equal shares are 34, 33 and 33, with the leftover point on the first.
        Assert.Equal([34, 33, 33], SplitShares.Equal(3));
        Assert.Equal([50, 25, 25], SplitShares.Setting([34, 33, 33], 0, 50));
        // Setting one share to 100 is held to 98, so each other share keeps 1.
        Assert.Equal([98, 1, 1], SplitShares.Setting([34, 33, 33], 0, 100));
        Assert.Equal(100, SplitShares.Adding([50, 50]).Sum());
        Assert.Equal([50, 50], SplitShares.Removing([50, 25, 25], 0));
        // Dragging to 53.2 with a step of 5 snaps to 55. A drag to 140 is held at 99 and 1.
        Assert.Equal([55, 45], SplitShares.MoveBoundary([50, 50], 0, 53.2, 5));
        Assert.Equal([99, 1], SplitShares.MoveBoundary([50, 50], 0, 140));
        // Shares that add up to 120 rather than 100 give zero minutes; 75 and 25 of 60 minutes
        // give 45 and 15.
        Assert.Equal([0L, 0L], SplitShares.Minutes(60, [60, 60]));
        Assert.Equal([45L, 15L], SplitShares.Minutes(60, [75, 25]));
    }

    [Fact]
    public void WorkspaceRulesAskForWhatTheyRequire()
    {
        var settings = new WorkspaceSettingsResponse { RequireDescription = true, RequireProject = true, RequireTag = true, RequireTask = true };
        var project = new ProjectResponse { Id = Guid.NewGuid(), Tasks = [new TaskResponse { Id = Guid.NewGuid() }] };
        var rules = new EntryRules(settings, isAdmin: false);

        // With every rule required, a blank description, no project and no tags report three
        // missing fields, each by its field name.
        Assert.Equal(["description", "projectId", "tagIds"], rules.Missing(" ", null, null, [], false, null).Select(m => m.What));
        // The project has tasks, so once the other fields are given, only a task is still
        // required.
        Assert.Equal(["taskId"], rules.Missing("Work", project.Id, null, [Guid.NewGuid()], false, project).Select(m => m.What));
        // When the entry describes its parts, the blank description is not asked for.
        Assert.Empty(rules.Missing("", null, null, [Guid.NewGuid()], true, null, describesParts: true));
        SplitPart[] parts = [new(null, null, false, 50), new(project.Id, null, false, 30), new(project.Id, project.Tasks[0].Id, false, 20, " ")];
        // MissingInParts is keyed by part index; all three parts fall short here.
        Assert.Equal([0, 1, 2], rules.MissingInParts(parts, new Catalog([project], [], [])).Keys.Order());
    }

    [Fact]
    public void LockedDaysHoldForMembersButNotAdmins()
    {
        var settings = new WorkspaceSettingsResponse { LockedBefore = new DateOnly(2026, 3, 1), OnlyAdminsCreateProjects = true };
        var member = new EntryRules(settings, isAdmin: false);
        var admin = new EntryRules(settings, isAdmin: true);

        // LockedBefore is exclusive: 28 February is locked and 1 March is not.
        Assert.Equal((true, false), (member.IsLocked(new DateOnly(2026, 2, 28)), member.IsLocked(new DateOnly(2026, 3, 1))));
        Assert.False(admin.IsLocked(new DateOnly(2020, 1, 1)));
        // Only project creation is limited to admins; members can still create tags.
        Assert.Equal((false, true, true), (member.CanCreateProjects, member.CanCreateTags, admin.CanCreateProjects));
    }

    [Fact]
    public void EntryPartsReadAnEntryAndCopyItWhole()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        var plain = new TimeEntryResponse { ProjectId = a, IsBillable = true, Start = DateTimeOffset.UnixEpoch, Stop = DateTimeOffset.UnixEpoch.AddMinutes(90) };
        var split = plain with
        {
            Stop = null,
            Shares = [new() { ProjectId = a, Percent = 60, IsBillable = false, Description = "Design" }, new() { ProjectId = b, Percent = 40, IsBillable = true }],
        };

        // An entry that is not split reads as one part holding 100 percent with its own project
        // and billable flag.
        Assert.Equal([new SplitPart(a, null, true, 100)], plain.Parts());
        // 90 minutes between start and stop give 5400 seconds; the time passed in is not used once
        // a stop is set.
        Assert.Equal((false, true, 5400.0), (plain.IsSplit(), split.IsSplit(), plain.Seconds(DateTimeOffset.UtcNow)));
        Assert.Equal(new Guid?[] { a, b }, split.Projects());
        Assert.True(split.AnyBillable());

        var continued = split.Continuing(DateTimeOffset.UnixEpoch.AddDays(1));
        // Continuing keeps both shares, clears the stop and gives a new id. The test expects
        // DescribeParts to be true, and one share here carries its own description.
        Assert.Equal((2, (bool?)true, (DateTimeOffset?)null), (continued.Shares!.Length, continued.DescribeParts, continued.Stop));
        Assert.NotEqual(plain.Id, continued.Id!.Value);
        Assert.Null(plain.Continuing(DateTimeOffset.UnixEpoch).Shares);
        Assert.Equal([60, 40], split.Request().Shares!.Select(s => s.Percent));
    }
}
