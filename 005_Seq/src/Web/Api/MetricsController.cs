/*
 * Answers three read-only metric searches: definitions, dimensions and dimension values. Each
 * search has a GET action and a POST action; the POST form also reads an evaluation context from
 * the body and passes it to the combined filter. All three read their range, filter, count,
 * timeout and groups through GetSearchParams, reject parameters they cannot use, and write an
 * audit event. They then hand the store query to the worker pool under a token tied to the timeout
 * and to request abort, and return JSON. Search results carry a ready-made filter condition for
 * each metric.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Microsoft.AspNetCore.RateLimiting;
using Seq.Api.Model.Metrics;
using Seq.Data.Security;
using Seq.Engine;
using Seq.Engine.Events;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Audit;
using Seq.Features.Filtering;
using Seq.Web.Security;

namespace Seq.Web.Api;

/// <summary>
/// Every action here shares the Query rate-limiting policy.
/// </summary>
[Route("api/metrics")]
[EnableRateLimiting("Query")]
sealed class MetricsController(
    Lazy<IDataStore> data,
    Lazy<WorkerPool> workerPool,
    Lazy<IAuditLog> auditLog)
    : SignalContentController(
        "metrics")
{
    const string BaseEndpointName = "api/metrics";
    const string SearchEndpointName = "api/metrics/search";
    const string DimensionsEndpointName = "api/metrics/dimensions";
    
    /// <summary>
    /// Used when timeoutMS is absent or is not a positive whole number. Explicit values are capped
    /// at MaximumQueryTimeout instead.
    /// </summary>
    static readonly TimeSpan DefaultMetricDefinitionSearchTimeout = TimeSpan.FromMinutes(1);
    
    const int DefaultCount = 100;

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }
    
    [HttpGet, Route("search"), Demand(Permission.Read)]
    public IActionResult DefinitionsGet()
    {
        return Definitions(null);
    }

    [HttpPost, Route("search"), Demand(Permission.Read)]
    public async Task<IActionResult> DefinitionsPost()
    {
        // The only difference from the GET action is the evaluation context read from the body,
        // which reaches GetCombinedFilter inside GetSearchParams.
        var evaluationContext = await ReadPostedEvaluationContextAsync();

        return Definitions(evaluationContext);
    }

    IActionResult Definitions(EvaluationContext? evaluationContext)
    {
        // The returned tracing scope is disposed when this method returns.
        using var _ = EnableEventStoreTracing(DefaultedBoolQuery("trace"), SearchEndpointName, nameof(Definitions));
        
        GetSearchParams(
            evaluationContext,
            out var rangeStartUtc,
            out var rangeEndUtc,
            out var indexedFilter,
            out var count,
            out var timeout,
            out var groups);

        // A signal parameter shows up as an index expression on the combined filter. Definition
        // search rejects it with 400.
        if (indexedFilter.IndexExpression != null)
            return BadRequest("Metric definition search does not support the `signal` parameter.");

        // The audit event is written before the free filter is parsed, so a search that then fails
        // on a bad filter is still recorded.
        AuditOperation.Advise(
            auditLog.Value,
            CurrentPrincipal,
            "Data",
            "DefinitionSearch",
            exception: null,
            addProperties: add =>
            {
                add("CombinedFilter", indexedFilter.Filter, false);
                add("Groups", groups, true);
            },
            eventMessageTemplate: "Metric definition search initiated");

        // The raw filter is parsed strictly and then converted to a free filter, kept apart from
        // the combined filter. If either step fails, SeqUserException is thrown carrying the
        // parser's message, rather than a 400 being returned.
        var filterString = (string?) Request.Query["filter"];
        string? freeFilter = null;
        if (!string.IsNullOrWhiteSpace(filterString))
        {
            if (!UserExpressionSyntax.TryParseStrictFilter(filterString, out var filterExpr, out var filterErrorMessage) ||
                !DefinitionSearchSyntax.ToFreeFilter(filterExpr, out freeFilter, out filterErrorMessage))
            {
                throw new SeqUserException(filterErrorMessage);
            }
        }
        
        return workerPool.Value.Advertise("Search metric definitions", cancel =>
        {
            // The work stops when the pool cancels it, the client disconnects or the timeout
            // elapses, whichever comes first.
            using var timedCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel, HttpContext.RequestAborted);
            timedCancel.CancelAfter(timeout);
            
            var definitions = data.Value.SearchMetricDefinitions(
                new DateTimeRangeBounds(rangeStartUtc, rangeEndUtc),
                indexedFilter.Filter,
                groups,
                count,
                timedCancel.Token);

            // The free filter is built once, outside the loop. It is reused in every definition's
            // condition and returned as NonGroupingCondition.
            SeqExpression? conditionExpr = null;
            if (freeFilter != null)
            {
                var filterBuilder = new CombinedFilterBuilder();
                filterBuilder.Intersect(freeFilter);
                conditionExpr = filterBuilder.Build();
            }
            
            var parts = new List<MetricPart>();
            foreach (var definition in definitions)
            {
                // Each definition gets its own condition, which selects exactly its samples.
                // Definitions[name].kind and .unit must match (a null unit becomes an is-null
                // test), the free filter applies, and there is one equality test per group.
                var filterBuilder = new CombinedFilterBuilder();

                var definitionExpr = ((SeqExpression) new SeqPropertyExpression("Definitions", true))
                    .OpElementAt(definition.Name);

                filterBuilder.Intersect(definitionExpr.OpElementAt("kind").OpEqual(new SeqConstantExpression(definition.Kind)));
                
                var unitCall = definitionExpr.OpElementAt("unit");
                filterBuilder.Intersect(definition.Unit == null ? unitCall.OpIsNull() : unitCall.OpEqual(new SeqConstantExpression(definition.Unit)));

                if (conditionExpr != null)
                    filterBuilder.Intersect(conditionExpr);

                // Zip pairs group expressions with group key values by position and stops at the
                // shorter list. For example, groups "service,host" with key ["api", null] add
                // service = 'api' and host is null.
                foreach (var (groupExpr, value) in groups.Zip(definition.GroupKey))
                {
                    filterBuilder.Intersect(value == null ? groupExpr.OpIsNull() : groupExpr.OpEqual(new SeqConstantExpression(value)));
                }

                var conditionText = SeqExpressionFormatter.Format(filterBuilder.Build());

                // Name is left null when it equals the accessor, so only distinct display names
                // are sent.
                parts.Add(new()
                {
                    Accessor = definition.Accessor,
                    Name = definition.Name == definition.Accessor ? null : definition.Name,
                    Kind = definition.Kind,
                    Unit = definition.Unit,
                    Description = definition.Description,
                    GroupKey = [..definition.GroupKey],
                    Condition = conditionText,
                });
            }
            
            // NonGroupingCondition is the free filter alone, without the per-definition kind, unit
            // and group terms.
            var resultPart = new MetricSearchResultPart
            {
                NonGroupingCondition = conditionExpr == null ? null : SeqExpressionFormatter.Format(conditionExpr),
                Metrics = parts
            };

            return Json(resultPart);
        }, CurrentPrincipal.Id);
    }
    
    /// <summary>
    /// Reads the query parameters that all three searches share. Each caller then rejects the parts
    /// it does not support.
    /// </summary>
    void GetSearchParams(
        EvaluationContext? evaluationContext,
        out DateTime? rangeStartUtc,
        out DateTime? rangeEndUtc,
        out IndexedFilter indexedFilter,
        out int count,
        out TimeSpan timeout,
        out SeqExpression[] groups)
    {
        rangeStartUtc = OptionalDateTimeQuery("rangeStartUtc");
        rangeEndUtc = OptionalDateTimeQuery("rangeEndUtc");
        indexedFilter = GetCombinedFilter(evaluationContext);

        // An absent count gives 100. A count that is present but not numeric, including an empty
        // one, makes Convert.ToInt32 throw FormatException.
        count = Request.Query.TryGetValue("count", out var countValues) ? Convert.ToInt32(countValues.ToString()!) : DefaultCount;

        var timeoutParam = (string?) Request.Query["timeoutMS"];
        // Only all-digit, positive values are used. For example, timeoutMS=250 gives 250 ms, while
        // 0, -5, 1.5 or text fall back to the one-minute default.
        if (!string.IsNullOrWhiteSpace(timeoutParam) &&
            timeoutParam.All(char.IsDigit) &&
            double.Parse(timeoutParam, CultureInfo.InvariantCulture) is var timeoutMilliseconds &&
            timeoutMilliseconds > 0)
        {
            // An oversized value is logged and clamped rather than rejected, so the query runs for
            // exactly MaximumQueryTimeout.
            if (timeoutMilliseconds > MaximumQueryTimeout.TotalMilliseconds)
            {
                Serilog.Log.Warning("The specified timeout of {Timeout} ms is greater than the allowed maximum, {MaximumQueryTimeout} ms, which will be applied to the query", timeoutMilliseconds, MaximumQueryTimeout.TotalMilliseconds);
            }
                
            timeout = TimeSpan.FromMilliseconds(Math.Min(timeoutMilliseconds, MaximumQueryTimeout.TotalMilliseconds));
        }
        else
        {
            timeout = DefaultMetricDefinitionSearchTimeout;
        }
        
        // Groups are comma-separated and trimmed, and empty entries are dropped. For example, "a,
        // ,b" yields two expressions, and a missing parameter yields an empty array.
        var groupString = (string?) Request.Query["groups"] ?? "";
        groups = groupString
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(UserExpressionSyntax.ParseQueryExpression)
            .ToArray();
    }
    
    [HttpGet, Route("dimensions"), Demand(Permission.Read)]
    public IActionResult DimensionsGet()
    {
        return Dimensions(null);
    }

    [HttpPost, Route("dimensions"), Demand(Permission.Read)]
    public async Task<IActionResult> DimensionsPost()
    {
        var evaluationContext = await ReadPostedEvaluationContextAsync();

        return Dimensions(evaluationContext);
    }

    IActionResult Dimensions(EvaluationContext? evaluationContext)
    {
        using var _ = EnableEventStoreTracing(DefaultedBoolQuery("trace"), DimensionsEndpointName, nameof(Dimensions));

        // Unlike accessor in DimensionValues, metric is not checked for presence.
        var metric = NormalizedStringQuery("metric");
        GetSearchParams(
            evaluationContext,
            out var rangeStartUtc,
            out var rangeEndUtc,
            out var indexedFilter,
            out var count,
            out var timeout,
            out var groups);

        // Groups do not apply to dimension listings, so any non-empty groups value is rejected
        // with 400.
        if (groups.Length != 0)
            return BadRequest("Metric dimension search does not support the `groups` parameter.");

        AuditOperation.Advise(
            auditLog.Value,
            CurrentPrincipal,
            "Data",
            "DimensionSearch",
            exception: null,
            addProperties: add =>
            {
                add("MetricName", metric, false);
                add("CombinedFilter", indexedFilter.Filter, false);
            },
            eventMessageTemplate: "Metric dimension search initiated");

        return workerPool.Value.Advertise("Search metric dimensions", cancel =>
        {
            string? name = null;
            using var timedCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel, HttpContext.RequestAborted);
            timedCancel.CancelAfter(timeout);

            var dbDimensions = data.Value.SearchMetricDimensions(
                new DateTimeRangeBounds(rangeStartUtc, rangeEndUtc),
                indexedFilter.Filter,
                metric,
                count,
                timedCancel.Token);

            var apiDimensions = new List<MetricDimensionPart>();
            foreach (var dbDimension in dbDimensions)
            {
                // The success flag is ignored. Name is whatever this call leaves in the out
                // parameter, and each iteration overwrites it.
                UserExpressionSyntax.TryGetAccessorInformationalName(dbDimension.Accessor, out name);
                apiDimensions.Add(new()
                {
                    Accessor = dbDimension.Accessor,
                    Name = name,
                });
            }

            return Json(apiDimensions);
        }, CurrentPrincipal.Id);
    }
    
    [HttpGet, Route("dimension"), Demand(Permission.Read)]
    public IActionResult DimensionValuesGet()
    {
        return DimensionValues(null);
    }

    [HttpPost, Route("dimension"), Demand(Permission.Read)]
    public async Task<IActionResult> DimensionValuesPost()
    {
        var evaluationContext = await ReadPostedEvaluationContextAsync();

        return DimensionValues(evaluationContext);
    }

    IActionResult DimensionValues(EvaluationContext? evaluationContext)
    {
        // This trace is recorded under the dimensions endpoint name, which Dimensions also uses.
        using var _ = EnableEventStoreTracing(DefaultedBoolQuery("trace"), DimensionsEndpointName, nameof(DimensionValues));

        var accessor = NormalizedStringQuery("accessor");
        // Accessor is checked before GetSearchParams runs. A missing accessor is therefore
        // reported even when count is malformed.
        if (string.IsNullOrWhiteSpace(accessor))
            return BadRequest("Metric dimension value search requires the `accessor` parameter.");
        
        GetSearchParams(
            evaluationContext,
            out var rangeStartUtc,
            out var rangeEndUtc,
            out var indexedFilter,
            out var count,
            out var timeout,
            out var groups);

        if (groups.Length != 0)
            return BadRequest("Metric dimension value search does not support the `groups` parameter.");
        // The accessor must parse as a query expression. If it does not, the parser's error text
        // is returned in the 400 body.
        if (!UserExpressionSyntax.TryParseQueryExpression(accessor, out var accessorExpr, out var error))
            return BadRequest("The accessor expression is invalid: " + error);
        
        // The audit event comes after all validation here, so requests rejected above leave no
        // audit event.
        AuditOperation.Advise(
            auditLog.Value,
            CurrentPrincipal,
            "Data",
            "DimensionValueSearch",
            exception: null,
            addProperties: add =>
            {
                add("DimensionAccessor", accessor, false);
                add("CombinedFilter", indexedFilter.Filter, false);
            },
            eventMessageTemplate: "Metric dimension value search initiated");
        
        return workerPool.Value.Advertise("Search metric dimension values", cancel =>
        {
            using var timedCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel, HttpContext.RequestAborted);
            timedCancel.CancelAfter(timeout);
            
            var values = new List<object?>();
            // The store's result is cast to a list and copied element by element, nulls included,
            // into the response list.
            foreach (var value in (List<object?>) data.Value.SearchMetricDimensionValues(
                new DateTimeRangeBounds(rangeStartUtc, rangeEndUtc),
                indexedFilter.Filter,
                accessorExpr,
                count,
                timedCancel.Token))
            {
                values.Add(value);
            }

            return Json(values);
        }, CurrentPrincipal.Id);
    }
    
    /// <summary>
    /// Only the three searches are advertised, as URI templates that list the query parameters each
    /// one accepts. The generic Item, Items and Template links are removed.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var resources = base.DescribeResourceGroup();

        resources.Links.Remove("Item");
        resources.Links.Remove("Items");
        resources.Links.Remove("Template");
        resources.Links.Add("Search", Qualify("/search{?groups,filter,count,rangeStartUtc,rangeEndUtc,trace,timeoutMS}"));
        resources.Links.Add("Dimensions", Qualify("/dimensions{?metric,count,rangeStartUtc,rangeEndUtc,trace,timeoutMS}"));
        resources.Links.Add("DimensionValues", Qualify("/dimension{?accessor,count,rangeStartUtc,rangeEndUtc,trace,timeoutMS}"));
        
        return resources;
    }
}
