/*
 * Checks how a planned filter narrows a time range from its timestamp clauses, evaluating
 * Now()-relative bounds at a given instant.
 */
using Flare.Expressions;
using Flare.Expressions.Parser;
using Flare.Time;
using Xunit;

namespace Seq.Tests.Flare;

public class FilterPlanTests
{
    [Fact]
    public void ATimestampClauseRelativeToNowConstrainsTheRangeRead()
    {
        var now = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc);
        var plan = FilterPlanner.Plan(FlareExpressionParser.ParseExactFilter("@Timestamp >= Now() - 1h and @Level = 'Error'"));

        // With now at 12:00 and an unbounded input, ">= Now() - 1h" gives a start of 11:00. The
        // level clause adds no bound, and the end stays open.
        var bounds = plan.ConstrainBounds(now, DateTimeRangeBounds.Unbounded);

        Assert.Equal(now.AddHours(-1), bounds.Start);
        Assert.Null(bounds.End);
    }

    [Fact]
    public void ARelativeStartLaterThanAnAbsoluteStartIsKept()
    {
        var now = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc);
        // The absolute start of 1 March is earlier than 11:00 on 5 March, so the later and tighter
        // start is kept.
        var plan = FilterPlanner.Plan(FlareExpressionParser.ParseExactFilter("@Timestamp >= Now() - 1h and @Timestamp >= DateTime('2024-03-01T00:00:00Z')"));

        var bounds = plan.ConstrainBounds(now, DateTimeRangeBounds.Unbounded);

        Assert.Equal(now.AddHours(-1), bounds.Start);
    }

    [Fact]
    public void SeveralTimestampClausesConstrainTheRangeToTheTightestBounds()
    {
        var now = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc);
        // The starts 10:00 and 11:00 keep the later one, and the ends 11:50 and 11:30 keep the
        // earlier one, so the range is 11:00 to 11:30.
        var plan = FilterPlanner.Plan(FlareExpressionParser.ParseExactFilter(
            "@Timestamp >= Now() - 2h and @Timestamp >= Now() - 1h and @Timestamp < Now() - 10m and @Timestamp < Now() - 30m"));

        var bounds = plan.ConstrainBounds(now, DateTimeRangeBounds.Unbounded);

        Assert.Equal(now.AddHours(-1), bounds.Start);
        Assert.Equal(now.AddMinutes(-30), bounds.End);
    }
}
