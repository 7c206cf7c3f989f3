using Flare.Queries.Parser;
using Xunit;

namespace Seq.Tests.Flare;

public class QueryParserTests
{
    [Fact]
    public void AQueryUsingFilterOperatorsIsRejectedWithASuggestedRewrite()
    {
        // Filter-style == is refused in a query's where clause, and the suggestion replaces it
        // with =.
        var parsed = QueryParser.TryParse("select count(*) from stream where @Level == 'Error'", out var query, out var errors, out var suggestion);

        Assert.False(parsed);
        Assert.Null(query);
        Assert.Contains(errors!, e => e.Contains("`=`, `<>`, `and`, `or`, and `not`"));
        Assert.Equal("select count(*) from stream where @Level = 'Error'", suggestion);
    }
}
