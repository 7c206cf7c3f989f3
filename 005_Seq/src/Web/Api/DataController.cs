/*
 * Runs event queries over HTTP. The GET and POST routes, and a legacy route taking a signal id,
 * all call one Query method. Query checks the license and reads its arguments from the query
 * string. It then combines the caller's filters with any signal and audits the request. Next it
 * either runs the query at once on the worker pool, or queues it and returns a link for fetching
 * the result later. Results are written as JSON or as a CSV attachment; the services are Lazy, so
 * each is resolved only when first used.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Seq.Api.Model;
using Seq.Api.Model.Data;
using Seq.Api.Model.Shared;
using Seq.Data.Security;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Audit;
using Seq.Features.DeferredResponses;
using Seq.Features.Licensing;
using Seq.Features.Filtering;
using Seq.Storage;
using Seq.Util;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/data")]
[EnableRateLimiting("Query")]
sealed class DataController : SignalContentController
{
    /// <summary>
    /// Endpoint label passed to event store tracing, so trace output for these queries is grouped
    /// under the route path.
    /// </summary>
    const string EndpointName = "api/data";

    readonly Lazy<IComponentContext> _componentContext;
    readonly Lazy<DeferredResponseQueue> _deferred;
    readonly Lazy<WorkerPool> _workerPool;
    readonly Lazy<IAuditLog> _auditLog;
    readonly Lazy<LicenseStatusTracker> _licenseStatus;

    public DataController(
        Lazy<IComponentContext> componentContext,
        Lazy<DeferredResponseQueue> deferred,
        Lazy<WorkerPool> workerPool,
        Lazy<IAuditLog> auditLog,
        Lazy<LicenseStatusTracker> licenseStatus)
        : base("data")
    {
        _componentContext = componentContext;
        _deferred = deferred;
        _workerPool = workerPool;
        _auditLog = auditLog;
        _licenseStatus = licenseStatus;
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    /// <summary>
    /// Replaces the inherited Item, Items and Template links with a single Query URI template whose
    /// variables are the arguments that Query reads from the query string.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var rg = base.DescribeResourceGroup();

        rg.Links.Remove("Item");
        rg.Links.Remove("Items");
        rg.Links.Remove("Template");

        rg.Links.Add("Query", Qualify("{?q,signal,rangeStartUtc,rangeEndUtc,defer,format,timeoutMS,trace}"));

        return rg;
    }

    [HttpGet, Route(""), Demand(Permission.Read)]
    public Task<IActionResult> QueryGet()
    {
        return Query();
    }
    
    [HttpPost, Route(""), Demand(Permission.Read)]
    public async Task<IActionResult> QueryPost()
    {
        // The body supplies an evaluation context; Query later uses its Signal for filtering and
        // its Variables when executing the query.
        var ec = await ReadPostedEvaluationContextAsync();
        return await Query(ec);
    }

    [HttpGet, Route("{signalId}"), Demand(Permission.Read), Obsolete("deprecated in v5+")]
    public Task<IActionResult> DeprecatedQueryGet(string signalId)
    {
        // Legacy route: the signal loaded by id is wrapped in an evaluation context that has no
        // variables.
        return Query(new EvaluationContext{ Signal = LoadSignal(signalId) });
    }

    async Task<IActionResult> Query(EvaluationContext? evaluationContext = null)
    {
        CheckLicense();

        var timeoutArg = (string?)Request.Query["timeoutMS"];
        TimeSpan? timeout = null;
        if (!string.IsNullOrWhiteSpace(timeoutArg))
        {
            // Only an all-digit value is accepted, so "-5", "1.5" or "abc" are silently ignored
            // and the query runs with no timeout.
            if (timeoutArg.All(char.IsDigit))
            {
                var timeoutMS = double.Parse(timeoutArg, CultureInfo.InvariantCulture);
                // Zero also means no timeout; any positive value is clamped to
                // MaximumQueryTimeout, with a warning logged when clamping happens.
                if (timeoutMS > 0)
                {
                    if (timeoutMS > MaximumQueryTimeout.TotalMilliseconds)
                        Serilog.Log.Warning(
                            "The specified timeout of {Timeout} ms is greater than the allowed maximum, {MaximumQueryTimeout} ms, which will be applied to the query",
                            timeoutMS, MaximumQueryTimeout.TotalMilliseconds);
                        
                    timeout = TimeSpan.FromMilliseconds(Math.Min(timeoutMS, MaximumQueryTimeout.TotalMilliseconds));
                }
            }
        }
        
        // Deferral is off unless a defer argument is present and converts to true.
        var defer = Request.Query.TryGetValue("defer", out var deferString) && System.Convert.ToBoolean(deferString);
        var trace = DefaultedBoolQuery("trace");
        
        // The format argument takes precedence over the Accept header, and JSON is the fallback;
        // only the exact string "text/csv" later selects CSV, so a multi-type Accept header yields
        // JSON.
        if (!Request.Query.TryGetValue("format", out var format) &&
            !Request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.Accept, out format))
        {
            format = "application/json";
        }

        var q = (string?)Request.Query["q"];
        if (string.IsNullOrWhiteSpace(q))
        {
            return BadRequest("A query parameter `q` must be supplied.");
        }

        var rangeStartUtc = OptionalDateTimeQuery("rangeStartUtc");
        var rangeEndUtc = OptionalDateTimeQuery("rangeEndUtc");

        var signalExpr = (string?)Request.Query["signal"];

        // Merges the evaluation context's signal with any signal expression and restricts the
        // result by the principal's permissions; both the filter and its index expression are
        // passed to the data store.
        var indexedFilter = UserProvidedFilters.CombineAndRestrictFilter(LazyDocumentSession, CurrentPrincipal,
            PermissionsCache, evaluationContext?.Signal, signalExpr);

        // Query explanation is allowed only for immediate (non-deferred) queries run by principals
        // with Organization permission.
        var allowExplain = !defer && CurrentPrincipalHasPermission(Permission.Organization);
        
        // The audit entry is advised before execution, so it is issued whether or not the query
        // later succeeds.
        AuditOperation.Advise(_auditLog.Value, CurrentPrincipal, "Data", "Query", null,
            add =>
            {
                add("QueryText", q, false);
                add("CombinedFilter", indexedFilter.Filter, false);
            },
            "Query initiated");

        if (!defer)
        {
            // Truncation to 128 characters plus "..." affects only the worker description, not the
            // query that runs.
            var questionMarkArgumentsString = q;
            if(questionMarkArgumentsString.Length > 128)
                questionMarkArgumentsString = questionMarkArgumentsString.Substring(0, 128) + "...";
            var timeoutString = timeout.HasValue ? "timeout " + timeout.Value : "no timeout";
            // Captured on the request thread so the worker callback can link to client
            // disconnection.
            var requestAborted = HttpContext.RequestAborted;
            var result = await _workerPool.Value.Compute(
                $"Execute query `{questionMarkArgumentsString}` for {CurrentPrincipal} ({timeoutString})",
                shuttingDown =>
                {
                    // Execution is cancelled if the server shuts down or the client disconnects.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(shuttingDown, requestAborted);
                    return Execute(_componentContext.Value, cts.Token);
                },
                null, true, true,
                CurrentPrincipal.Id);
            return result;
        }

        return Deferred();

        // Shared by the immediate and deferred paths; q, range, filter, variables, format and
        // timeout are all captured from the original request.
        IActionResult Execute(IComponentContext ctx, CancellationToken cancel)
        {
            using var traced = EnableEventStoreTracing(trace, EndpointName, "Query");
            
            var dataStore = ctx.Resolve<IDataStore>();
            // The timeout is enforced by cancelling this linked source, on top of whatever
            // cancellation the caller passes in.
            using var linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            if (timeout.HasValue)
                linkedCancellationSource.CancelAfter(timeout.Value);

            try
            {
                var result = dataStore.Query(q!, new DateTimeRangeBounds(rangeStartUtc, rangeEndUtc), indexedFilter.Filter, indexedFilter.IndexExpression, evaluationContext?.Variables, allowExplain, linkedCancellationSource.Token);

                return format == "text/csv" ? FormatCsvResponse(result) : FormatJsonResponse(result);
            }
            catch (OperationCanceledException ex)
            {
                // Any cancellation, including shutdown or disconnect, is reported as a timeout.
                traced?.SetStatus(Serilog.Events.LogEventLevel.Error, ex);
                
                return BadRequest($"The query execution timeout of {timeout} was reached.");
            }
        }

        // Nothing runs here: Execute is stored under a key, and the Render link points at the
        // deferred endpoint, which runs it when requested.
        IActionResult Deferred()
        {
            var key = _deferred.Value.Add((ctx, cancel) => Execute(ctx, cancel));
            var result = new DeferredRequestEntity();
            result.Links.Add("Render", QualifyIn("deferred", "/" + key));
            return Json(result, false);
        }
    }

    /// <summary>
    /// Runs before any argument parsing, so an invalid license rejects the request with a 400
    /// regardless of its arguments.
    /// </summary>
    void CheckLicense()
    {
        if (!_licenseStatus.Value.IsValid)
        {
            throw new BadRequestException("There is a problem with the Seq license.", System.Net.HttpStatusCode.BadRequest);    
        }
    }

    static IActionResult FormatJsonResponse(QueryResult result)
    {
        // Errors become a 400 carrying the engine's reasons and suggestion instead of rows.
        if (result.HasErrors)
        {
            return Json(new QueryResultPart { Error = "The query could not be executed.", Reasons = result.Errors, Suggestion = result.Suggestion }, false).SetStatusCode(System.Net.HttpStatusCode.BadRequest);
        }

        // Interval, when present, is exposed as tick counts in time column metadata; Variables are
        // omitted (null) when empty.
        var part = new QueryResultPart
        {
            Columns = result.Columns,
            TimeColumnMetadata = result.Interval == null
                ? null
                : new ColumnMetadataPart
                {
                    IntervalTicks = result.Interval.Value.Ticks,
                },
            ColumnMetadata = result.ColumnMetadata.ToDictionary(kvp => kvp.Key, kvp => new ColumnMetadataPart
            {
                BucketErrorParameter = kvp.Value.BucketErrorParameter
            }),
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
                }).ToArray()
            }).ToArray(),
            Variables = result.Variables?.Count > 0 ? result.Variables.ToDictionary(v => v.Key, v => v.Value) : null,
            Statistics = new QueryExecutionStatisticsPart
            {
                ElapsedMilliseconds = result.Statistics.Elapsed.TotalMilliseconds
            }
        };
        return Json(part, false);
    }

    static IActionResult FormatCsvResponse(QueryResult queryResult)
    {
        // Rows are flattened to cells and written as CSV straight to the response stream; the
        // flush is needed so buffered text reaches the stream.
        return Content("text/csv", async s =>
        {
            var writer = new StreamWriter(s);
            queryResult.Flatten(cells => Util.Text.Csv.WriteRow(writer, cells));
            await writer.FlushAsync();
        }).SetHeader("Content-Disposition", $"attachment; filename=export-{DateTime.UtcNow.Ticks:x}.csv");
    }
}
