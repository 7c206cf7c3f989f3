/*
 * Tests the Flare query parser: rejecting filter-style operators with a suggested rewrite, and
 * keeping where and limit when a query without from stream is dumped and formatted.
 */
using Flare.Queries.Formatting;
using Flare.Queries.Parser;
using Xunit;

namespace Seq.Tests.Flare;

public class QueryParserTests
{
    [Fact]
    public void AQueryUsingFilterOperatorsIsRejectedWithASuggestedRewrite()
    {
        var parsed = QueryParser.TryParse("select count(*) from stream where @Level == 'Error'", out var query, out var errors, out var suggestion);

        Assert.False(parsed);
        Assert.Null(query);
        Assert.Contains(errors!, e => e.Contains("`=`, `<>`, `and`, `or`, and `not`"));
        Assert.Equal("select count(*) from stream where @Level = 'Error'", suggestion);
    }

    [Fact]
    public void AQueryWithoutFromStreamKeepsItsWhereAndLimitWhenPrinted()
    {
        var query = QueryParser.ParseExact("select count(*) where @Level = 'Error' limit 5");

        // The dump wraps the where condition in parentheses, and the formatter prints one clause
        // per line.
        Assert.Equal("select count(*) where (@Level = 'Error') limit 5", query.DumpFormat);
        Assert.Equal("select count(*)\nwhere (@Level = 'Error')\nlimit 5\n", QueryFormatter.Format(query).ReplaceLineEndings("\n"));
    }
}
