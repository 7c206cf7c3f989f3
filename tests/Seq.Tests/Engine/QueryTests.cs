/*
 * Tests the query pipeline: QueryParser.TryParse feeding QueryPlanner.TryPlan and
 * NativeQueryFormatter.ToNql, parse errors with a suggested rewrite, round trips through
 * QueryFormatter, the dump form of explain queries, and LikeCauseCaseSensitivity.FixQuery on a
 * query with no from clause.
 */
using Seq.Engine.Migration.LikeCauseCase;
using Seq.Engine.Queries.Formatting;
using Seq.Engine.Queries.Native;
using Seq.Engine.Queries.Parser;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Time;

namespace Seq.Tests.Engine;

public class QueryTests
{
    /// <summary>
    /// Bounds is fixed so that the expected native text, which depends on it, stays the same on
    /// every run.
    /// </summary>
    static readonly DateTimeRangeBounds Bounds = new(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));

    [Fact]
    public void GroupedCountIsPlannedAndFormattedAsNativeQuery()
    {
        // errors can be null on success, hence the ?? [] in the failure message.
        Assert.True(QueryParser.TryParse("select count(*) as total from stream where @Level = 'Error' group by Application order by total desc limit 10", out var query, out var errors, out _), string.Join("; ", errors ?? []));
        Assert.True(QueryPlanner.TryPlan(query, null, null, Bounds, out var plan, out errors), string.Join("; ", errors ?? []));

        // Using the range end as now makes the fixed_now ticks in the expected text predictable.
        var now = Bounds.End!.Value;
        var nql = NativeQueryFormatter.ToNql(plan, Bounds, now);

        // In the expected text the @Level filter reads @l with 'Information' as its default, the
        // group key is wrapped in coalesce, and ordering by the alias total becomes count(*).
        Assert.Equal(
            "select coalesce(Application,null), count(*) from stream " +
            "where (coalesce(@l,'Information') = 'Error') and (id() >= 11787990104005139861008809984000000000) and (id() < 11788006041992019546061406208000000000) " +
            $"group by coalesce(Application,null) order by count(*) desc limit 10 for fixed_now({now.Ticks})",
            nql);
    }

    [Fact]
    public void MalformedQueryYieldsErrorsAndASuggestion()
    {
        // Both the double equals and the double-quoted string are errors; the suggestion corrects
        // both at once.
        Assert.False(QueryParser.TryParse("select count(*) from stream where Application == \"web\"", out _, out var errors, out var suggestion));

        Assert.Contains(errors, e => e.Contains("single-quoted"));
        Assert.Equal("select count(*) from stream where Application = 'web'", suggestion);
    }

    [Fact]
    public void QueryIsFormattedBackToQueryText()
    {
        Assert.True(QueryParser.TryParse("SELECT count(*) FROM stream WHERE Application LIKE 'web%' ci GROUP BY @Level LIMIT 5", out var query, out _, out _));

        var text = QueryFormatter.Format(query);

        // The formatter lowercases keywords, puts each clause on its own line and ends with a
        // newline; ReplaceLineEndings keeps the check the same on every platform.
        Assert.Equal("select count(*)\nfrom stream\nwhere Application like 'web%' ci\ngroup by @Level\nlimit 5\n", text.ReplaceLineEndings("\n"));
        // Parsing the formatted text and formatting it again must give identical text.
        Assert.True(QueryParser.TryParse(text, out var reparsed, out _, out _));
        Assert.Equal(text, QueryFormatter.Format(reparsed));
    }

    [Fact]
    public void ExplainLowerQueryIsDumpedWithItsPrefix()
    {
        Assert.True(QueryParser.TryParse("explain lower select count(*) from stream", out var query, out _, out _));

        // The dump form keeps the explain lower prefix and shows * as Every.
        Assert.Equal("explain lower select count(Every) from stream", query.DumpFormat);
    }

    [Fact]
    public void MigratedQueryWithoutFromKeepsItsWhereClause()
    {
        Assert.True(LikeCauseCaseSensitivity.FixQuery("select count(*) where Application like 'web%'", out var fixedQuery));

        // ci is appended to the like, and no from clause is added.
        Assert.Equal("select count(*)\nwhere Application like 'web%' ci\n", fixedQuery.ReplaceLineEndings("\n"));
    }
}
