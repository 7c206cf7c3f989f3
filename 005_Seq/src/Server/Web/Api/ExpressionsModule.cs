/*
 * Serves two GET conversions of a user-typed filter under the "expressions" base path: /strict
 * turns a fuzzy expression into strict form, and /sql produces a SQL expression. Both routes read
 * their input from query parameters and reply with JSON or a bad-request message. The SQL path
 * goes fuzzy to strict to SQL unless a shortcut applies. The resource description advertises both
 * routes as URI templates.
 */
using System;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Expressions;
using Flare.Events.Filters;

namespace Seq.Server.Web.Api
{
    class ExpressionsModule : ResourceModule
    {
        public ExpressionsModule()
            : base("expressions")
        {
            Get["/strict"] = _ => ToStrictExpression();
            Get["/sql"] = _ => ToSqlExpression();
        }

        Response ToSqlExpression()
        {
            var fuzzy = Request.Query.fuzzy.HasValue ? (string)Request.Query.fuzzy : null;
            var strict = Request.Query.strict.HasValue ? (string)Request.Query.strict : null;
            // A non-blank strict parameter wins, so any fuzzy value sent with it is ignored.
            if (!string.IsNullOrWhiteSpace(strict))
                return StrictToSql(strict);

            if (String.IsNullOrWhiteSpace(fuzzy))
                return BadRequest("A fuzzy or strict filter expression is required.");

            return FuzzyToSql(fuzzy);
        }

        Response FuzzyToSql(string fuzzy)
        {
            string strict;
            bool matchedAsText;
            string failureReason;
            // Only strict and matchedAsText are used here; failureReason is discarded.
            UserExpressionSyntax.ToStrictExpression(fuzzy, out strict, out matchedAsText, out failureReason);

            // Fuzzy input that was not matched as text and is already valid SQL is returned
            // unchanged instead of passing through strict form.
            if (!matchedAsText && UserExpressionSyntax.IsValidSqlExpression(fuzzy))
                return Json(new SqlExpressionPart { Expression = fuzzy });

            return StrictToSql(strict);
        }

        Response StrictToSql(string strict)
        {
            var sql = UserExpressionSyntax.ToSqlExpression(strict);
            return Json(new SqlExpressionPart { Expression = sql });
        }

        Response ToStrictExpression()
        {
            var fuzzy = Request.Query.fuzzy.HasValue ? (string)Request.Query.fuzzy : null;
            if (String.IsNullOrWhiteSpace(fuzzy))
                return BadRequest("A fuzzy expression is required.");

            string strict;
            bool matchedAsText;
            string failureReason;
            UserExpressionSyntax.ToStrictExpression(fuzzy, out strict, out matchedAsText, out failureReason);

            return Json(new ExpressionPart {
                StrictExpression = strict,
                MatchedAsText = matchedAsText,
                ReasonIfMatchedAsText = failureReason
            });
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            // Only the two conversion routes are registered, so the inherited item links are
            // dropped and replaced by templates naming each route's query parameters.
            group.Links.Remove("Item");
            group.Links.Remove("Items");
            group.Links.Remove("Template");

            group.Links.Add("ToStrict", Qualify("/strict{?fuzzy}", true));
            group.Links.Add("ToSql", Qualify("/sql{?fuzzy,strict}", true));

            return group;
        }
    }
}
