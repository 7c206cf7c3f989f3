/*
 * Turns a search box's text into filter expressions over HTTP. The resources route describes the
 * ToStrict and ToSql links. The strict route runs fuzzy text through
 * UserExpressionSyntax.ToStrictFilter and returns the strict filter together with whether the text
 * was matched as free text. The sql route takes either a strict filter or fuzzy text and returns a
 * query-language expression.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Expressions;
using Seq.Data.Security;
using Seq.Engine;
using Seq.Engine.Expressions;
using Seq.Web.Security;

namespace Seq.Web.Api;

/// <summary>
/// Converts search text to strict filter expressions, and filters to query-language expressions.
/// </summary>
[Route("api/expressions")]
class ExpressionsController : ResourceController
{
    public ExpressionsController()
        : base("expressions")
    {
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();
        // The base description's item links are removed, so only the two conversion routes added
        // below are advertised.
        group.Links.Remove("Item");
        group.Links.Remove("Items");
        group.Links.Remove("Template");

        // The braces are URI-template query parameters, so a client expands ToStrict with
        // fuzzy=... and ToSql with fuzzy and/or strict.
        group.Links.Add("ToStrict", Qualify("/strict{?fuzzy}"));
        group.Links.Add("ToSql", Qualify("/sql{?fuzzy,strict}"));

        return group;
    }

    [HttpGet, Route("sql"), Demand(Permission.Read)]
    public IActionResult ToSqlExpression()
    {
        var fuzzy = (string?)Request.Query["fuzzy"];
        var strict = (string?)Request.Query["strict"];
        // A non-blank strict value takes precedence, and fuzzy is then ignored even when it is
        // also supplied.
        if (!string.IsNullOrWhiteSpace(strict))
            return StrictToSql(strict);

        if (string.IsNullOrWhiteSpace(fuzzy))
            return BadRequest("A fuzzy or strict filter expression is required.");

        // The strict variable is overwritten here; it was blank, or this line would not be
        // reached.
        UserExpressionSyntax.ToStrictFilter(fuzzy, out strict, out var matchedAsText, out _);

        // Text that did not match as free text and is already a valid query expression is
        // returned unchanged.
        if (!matchedAsText && UserExpressionSyntax.IsValidQueryExpression(fuzzy, out _))
            return Json(new SqlExpressionPart { Expression = fuzzy });

        // Fuzzy text that was matched as free text, or that isn't a valid query expression, goes
        // through its strict form.
        return StrictToSql(strict);
    }

    static IActionResult StrictToSql(string strict)
    {
        // The strict filter is parsed, then rendered as a query expression against the stream
        // schema.
        var sql = UserExpressionSyntax.ToQueryExpression(UserExpressionSyntax.ParseStrictFilter(strict), StorageSchema.Stream);
        return Json(new SqlExpressionPart { Expression = sql });
    }

    [HttpGet, Route("strict"), Demand(Permission.Read)]
    public IActionResult ToStrictExpression()
    {
        var fuzzy = (string?)Request.Query["fuzzy"];
        if (string.IsNullOrWhiteSpace(fuzzy))
            return BadRequest("A fuzzy expression is required.");

        // failureReason says why the text was matched as free text and is returned as
        // ReasonIfMatchedAsText.
        UserExpressionSyntax.ToStrictFilter(fuzzy, out var strict, out var matchedAsText, out var failureReason);

        return Json(new ExpressionPart
        {
            StrictExpression = strict,
            MatchedAsText = matchedAsText,
            ReasonIfMatchedAsText = failureReason
        });
    }
}
