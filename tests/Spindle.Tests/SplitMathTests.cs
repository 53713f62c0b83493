/*
 * Checks SplitMath on plain values: dividing whole seconds by percents without loss, keeping an
 * unsplit entry whole, and settling the descriptions of split parts.
 */
using Spindle.Core;

namespace Spindle.Tests;

public sealed class SplitMathTests
{
    [Fact]
    public void AllocateLosesNoSecondAndGivesLeftoversToLargestRemainders()
    {
        // 33%, 33% and 34% of 101 give 33.33, 33.33 and 34.34. Their whole parts sum to 100, and
        // the one leftover second goes to the largest remainder, .34, making 35.
        var parts = SplitMath.Allocate(101, [33, 33, 34]);

        Assert.Equal(101, parts.Sum());
        Assert.Equal([33, 33, 35], parts);
    }

    [Fact]
    public void AllocateRefusesPercentsThatDoNotMakeAHundred()
    {
        // Percents summing to 90 are refused, and so is a set with a zero part even though it sums
        // to 100.
        Assert.Throws<ArgumentException>(() => SplitMath.Allocate(60, [50, 40]));
        Assert.Throws<ArgumentException>(() => SplitMath.Allocate(60, [100, 0]));
    }

    [Fact]
    public void DivideKeepsAnUnsplitEntryWhole()
    {
        var project = Guid.NewGuid();
        var entry = new TimeEntryResponse { ProjectId = project, IsBillable = true };

        // An entry with no shares yields one allocation that carries its project, its billable
        // flag and all 3600 seconds.
        var allocation = Assert.Single(SplitMath.Divide(entry, 3600));
        Assert.Equal(new TimeAllocation(project, null, true, 3600), allocation);
    }

    [Fact]
    public void DescribedPartsMakeTheDescriptionTheirJoin()
    {
        TimeShareResponse[] shares =
        [
            new() { ProjectId = Guid.NewGuid(), Percent = 60, Description = " Design " },
            new() { ProjectId = Guid.NewGuid(), Percent = 40, Description = "" },
        ];

        // With describeParts true, the passed description is not used. The entry description comes
        // from the parts' trimmed, non-empty descriptions, here only Design, while each part keeps
        // its own trimmed text.
        var (result, description) = SplitMath.Described(shares, "ignored", describeParts: true, existing: null);

        Assert.Equal("Design", description);
        Assert.Equal(["Design", ""], result.Select(s => s.Description));
    }

    [Fact]
    public void UnchangedDescriptionKeepsTheExistingPartDescriptions()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var existing = new TimeEntryResponse
        {
            Description = "Design; Review",
            Shares = [new() { ProjectId = a, Percent = 50, Description = "Design" }, new() { ProjectId = b, Percent = 50, Description = "Review" }],
        };
        TimeShareResponse[] shares = [new() { ProjectId = a, Percent = 70 }, new() { ProjectId = b, Percent = 30 }];

        // The percents change, but the description matches the existing one and describeParts is
        // null. So each part keeps the description of the existing share with the same project.
        var (result, description) = SplitMath.Described(shares, "Design; Review", describeParts: null, existing);

        Assert.Equal(["Design", "Review"], result.Select(s => s.Description));
        Assert.Equal("Design; Review", description);
    }
}
