/*
 * Serves the query endpoint: the GET and POST routes and the obsolete per-signal GET all pass into
 * Query, optionally with an evaluation context holding a signal and variables. Query reads the
 * timeout, defer, trace, format, time range and signal options from the request, merges the
 * filters within the principal's permissions, and writes an audit entry. The work itself is the
 * local PerformQuery function. It either runs at once on the worker pool, or is stored in the
 * deferred queue and fetched later through the id in the returned link. Results are rendered as
 * JSON or as a CSV attachment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.Data;
using Seq.Api.Model.Shared;
using Seq.Data.Security;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Server.Features.Audit;
using Seq.Server.Web.Formatting;
using Seq.Server.Web.Security;
using Seq.Storage;
using Seq.Util;
using Seq.Util.Text;
using Seq.Server.Features.DeferredResponses;
using Seq.Server.Features.Filtering;

namespace Seq.Server.Web.Api;

[Route("api/data")]
[EnableRateLimiting("Query")]
sealed class DataController : SignalContentController
{
    /// <summary>
    /// Upper bound for timeoutMS: larger values are clamped to 86,400,000 ms and logged, not
    /// rejected.
    /// </summary>
    public static readonly TimeSpan MaximumQueryTimeout = TimeSpan.FromHours(24);
    const string EndpointName = "api/data";

    /// <summary>
    /// Lazy dependencies are resolved only when .Value is first read on a path that needs them.
    /// </summary>
    readonly Lazy<IComponentContext> _componentContext;
    readonly Lazy<DeferredResponseQueue> _deferred;
    readonly Lazy<WorkerPool> _workerPool;
    readonly Lazy<IAuditLog> _auditLog;

    public DataController(
        Lazy<IComponentContext> componentContext,
        Lazy<DeferredResponseQueue> deferred,
        Lazy<WorkerPool> workerPool,
        Lazy<IAuditLog> auditLog)
        : base("data")
    {
        _componentContext = componentContext;
        _deferred         = deferred;
        _workerPool       = workerPool;
        _auditLog         = auditLog;
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var res = base.DescribeResourceGroup();
        // Drops the inherited item and template links, so the only entry point clients discover is
        // the Query template, which lists every accepted query-string parameter.
        res.Links.Remove("Item");
        res.Links.Remove("Items");
        res.Links.Remove("Template");
        res.Links.Add("Query", Qualify("{?q,signal,rangeStartUtc,rangeEndUtc,defer,format,timeoutMS,trace}"));
        return res;
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.Read)]
    public Task<IActionResult> QueryGet()
    {
        return Query();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.Read)]
    public Task<IActionResult> QueryPost()
    {
        // A POST body supplies the evaluation context (signal and variables); GET supplies none.
        return Query(ReadPostedEvaluationContext());
    }

    [HttpGet]
    [Route("{signalId}")]
    [Demand(Permission.Read)]
    [Obsolete("deprecated in v5+")]
    public Task<IActionResult> DeprecatedQueryGet(string signalId)
    {
        // Wraps the route's signal in an evaluation context, so it merges with the signal
        // parameter like a posted signal would.
        return Query(new EvaluationContext {Signal = LoadSignal(signalId)});
    }
    
    async Task<IActionResult> Query(EvaluationContext? evaluationContext = null)
    {
        var timeoutQuery = (string?)Request.Query["timeoutMS"];
        TimeSpan? timeout = null;
        if (!string.IsNullOrWhiteSpace(timeoutQuery))
        {
            // A value is accepted only if every character is a digit, so "-5", "1.5" or "+10"
            // leave the query with no timeout. Zero also means no timeout. Example: "90000" gives
            // 90 s, and "100000000" is logged and clamped to 24 h.
            if (timeoutQuery.All(char.IsDigit))
            {
                var milliseconds = double.Parse(timeoutQuery, CultureInfo.InvariantCulture);
                if (milliseconds > 0)
                {
                    if (milliseconds > MaximumQueryTimeout.TotalMilliseconds)
                    {
                        Log.Warning(
                            "The specified timeout of {Timeout} ms is greater than the allowed maximum, {MaximumQueryTimeout} ms, which will be applied to the query",
                            milliseconds,
                            MaximumQueryTimeout.TotalMilliseconds);
                    }

                    timeout = TimeSpan.FromMilliseconds(Math.Min(milliseconds, MaximumQueryTimeout.TotalMilliseconds));
                }
            }
        }

        // Present only when the value is "true" or "false" in any case; Convert.ToBoolean throws
        // on other text. Deferring also turns off explain below.
        var deferred = Request.Query.TryGetValue("defer", out var d) && Convert.ToBoolean(d.ToString());
        var trace = DefaultedBoolQuery("trace");

        // The format parameter wins over the Accept header, and JSON is the default. Only a value
        // equal to text/csv selects CSV, so a compound Accept list falls back to JSON.
        if (!Request.Query.TryGetValue("format", out var format) &&
            !Request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.Accept, out format))
        {
            format = "application/json";
        }

        var q = (string?) Request.Query["q"];
        if (string.IsNullOrWhiteSpace(q)) return BadRequest("A query parameter `q` must be supplied.");

        var rangeStartUtc = OptionalDateTimeQuery("rangeStartUtc");
        var rangeEndUtc = OptionalDateTimeQuery("rangeEndUtc");

        var filterParam = (string?) Request.Query["signal"];

        // The returned Filter and IndexExpression are passed straight to the store and also logged
        // to the audit entry.
        var indexedFilter = UserProvidedFilters.CombineAndRestrictFilter(
            LazyDocumentSession,
            CurrentPrincipal,
            PermissionsCache,
            evaluationContext?.Signal,
            filterParam);
        
        // Explain output is allowed only for synchronous queries run by principals with
        // Organization permission.
        var allowExplain = !deferred && CurrentPrincipalHasPermission(Permission.Organization);

        // The audit entry is written before execution, so it is recorded even if the query later
        // fails, times out or is never fetched.
        _auditLog.Value.Advise(
            CurrentPrincipal,
            "Data",
            "Query",
            contextProperties: add =>
            {
                add("QueryText", q, false);
                add("CombinedFilter", indexedFilter.Filter, false);
            },
            message: "Query initiated");
        
        // The local function captures every parsed request value, so the same work can run now or
        // later from the deferred queue. Each caller supplies the container and its own
        // cancellation token.
        IActionResult PerformQuery(IComponentContext ctx, CancellationToken cancel)
        {
            using var tracedOperation = EnableEventStoreTracing(trace, EndpointName, nameof(Query));
            var store = ctx.Resolve<IDataStore>();
            // Linking lets either the caller's token or the timeout cancel the store query; with
            // no timeout only the caller's token applies.
            using var timedCts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            if(timeout != null)
                timedCts.CancelAfter(timeout.Value);
            try
            {
                var result = store.Query(
                    q,
                    new DateTimeRangeBounds(rangeStartUtc, rangeEndUtc),
                    indexedFilter.Filter,
                    indexedFilter.IndexExpression,
                    evaluationContext?.Variables,
                    allowExplain,
                    timedCts.Token);

                return format == "text/csv"
                    ? FormatCsvResponse(result)
                    : FormatJsonResponse(result);
            }
            catch(OperationCanceledException ex)
            {
                tracedOperation?.SetStatus(Serilog.Events.LogEventLevel.Error, ex);
                Diagnostics.Metrics.ServerMetrics.QueryCanceled.Increment();
                return BadRequest($"The query execution timeout of {timeout} was reached.");
            }
        }

        if (!deferred)
        {
            // Shortens long queries for the worker description. For example, a 300-character query
            // becomes its first 128 characters plus "...".
            var loggableQuery = q.Length > 128 ? q.Substring(0, 128) + "...": q;
            var logTimeout = timeout == null ? "no timeout" : "timeout " + timeout.Value.ToString();
            // The token is copied into a local, so the worker delegate uses it directly instead of
            // reading HttpContext.
            var requestAborted = HttpContext.RequestAborted;
            var ar = await _workerPool.Value.Compute($"Execute query `{loggableQuery}` for {CurrentPrincipal} ({logTimeout})",
                shuttingDown =>
                {
                    // Cancels on worker shutdown or client disconnect; PerformQuery then adds the
                    // timeout on top.
                    using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(shuttingDown, requestAborted);
                    return PerformQuery(_componentContext.Value, combinedCts.Token);
                },
                exclusive: true);
            return ar;
        }

        // Nothing runs yet. The response carries only a Render link to the deferred resource with
        // the queue's id, and the work runs when that link is fetched.
        var id = _deferred.Value.Add(PerformQuery);
        return Json(new DeferredRequestEntity { Links = { { "Render", QualifyIn("deferred", "/" + id) } } });
    }

    static IActionResult FormatJsonResponse(QueryResult result)
    {
        // Engine errors return status 400 with the reasons and suggestion instead of partial data.
        if (result.HasErrors)
        {
            return Json(new QueryResultPart
            {
                Error = "The query could not be executed.",
                Reasons = result.Errors,
                Suggestion = result.Suggestion
            }).SetStatusCode(HttpStatusCode.BadRequest);
        }

        // TimeColumnMetadata exists only for interval queries, as ticks. Slices and Series stay
        // null when the result has none. Variables is null when empty, not an empty map.
        var part = new QueryResultPart
        {
            Columns = result.Columns,
            TimeColumnMetadata = result.Interval == null
                ? null
                : new ColumnMetadataPart {IntervalTicks = result.Interval.Value.Ticks},
            ColumnMetadata = result.ColumnMetadata.ToDictionary(
                kvp => kvp.Key,
                kvp => new ColumnMetadataPart {BucketErrorParameter = kvp.Value.BucketErrorParameter}),
            Rows = result.Rowset,
            Slices = result.Slices?.Select(s => new TimeSlicePart
            {
                Time = s.SliceStartUtc.ToApiString(),
                Rows = s.Rowset
            }).ToArray(),
            Series = result.Series?.Select(s => new TimeseriesPart
            {
                Key = s.Key,
                Slices = s.Slices.Select(s => new TimeSlicePart
                {
                    Time = s.SliceStartUtc.ToApiString(),
                    Rows = s.Rowset
                }).ToArray(),
            }).ToArray(),
            Variables = result.Variables?.Count > 0 ? result.Variables.ToDictionary(v => v.Key, v => v.Value) : null,
            Statistics = new QueryExecutionStatisticsPart { ElapsedMilliseconds = result.Statistics.Elapsed.TotalMilliseconds }
        };

        return Json(part);
    }

    static IActionResult FormatCsvResponse(QueryResult result)
    {
        return Content("text/csv",
                async s =>
                {
                    // Flatten calls WriteRow once per row; the flush pushes buffered text to the
                    // response stream before the callback completes.
                    var writer = new StreamWriter(s);
                    result.Flatten(cells => writer.WriteRow(cells));
                    await writer.FlushAsync();
                })
            .SetHeader("Content-Disposition", $"attachment; filename=export-{DateTime.UtcNow.Ticks:x}.csv");
    }
}
