/*
 * Answers event-data queries under the "data" route, whether the request is a GET with only a
 * query string, a POST carrying a signal, or a GET naming a stored signal. All three routes call
 * Query, which reads the request parameters and builds a filter from the signal and any extra
 * signal ids for the current principal. Query then either runs ExecuteQuery on the worker pool and
 * returns its response, or hands the same call to the deferred queue and returns a link for
 * fetching the result later. ExecuteQuery runs the query against the data store under a combined
 * timeout and cancellation token, then builds a CSV or JSON response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Flare.Queries;
using Flare.Queries.Executor;
using Flare.Workers;
using Nancy;
using Nancy.Responses;
using Newtonsoft.Json;
using Seq.Api.Model;
using Seq.Api.Model.Data;
using Seq.Api.Model.Security;
using Seq.Api.Model.Shared;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Filtering;
using Seq.Server.Security;
using Seq.Server.Util;
using HttpStatusCode = Nancy.HttpStatusCode;

namespace Seq.Server.Web.Api
{
    /// <summary>
    /// Members used here but not declared, such as ReadPostedSignal, LoadAndCheck, DocumentSession
    /// and CurrentPrincipal, are inherited.
    /// </summary>
    class DataModule : SignalContentModule
    {
        /// <summary>
        /// Each dependency is wrapped in Lazy, so it is only resolved when a request first reads
        /// its Value.
        /// </summary>
        readonly Lazy<IComponentContext> _componentContext;
        readonly Lazy<DeferredResponseQueue> _deferred;
        readonly Lazy<WorkerPool> _workerPool;

        public DataModule(Lazy<IComponentContext> componentContext, Lazy<DeferredResponseQueue> deferred, Lazy<WorkerPool> workerPool) : base("data")
        {
            _componentContext = componentContext;
            _deferred = deferred;
            _workerPool = workerPool;

            // The plain GET passes no signal, so the filter is built only from the intersect ids
            // and the principal's restrictions.
            Get["/", true] = async (_, ct) => await Query();
            Post["", true] = async (_, ct) => await Query(ReadPostedSignal());
            Get["/{signalId}", true] = async (p, ct) => await Query(LoadAndCheck((string)p.signalId));
        }

        /// <summary>
        /// The inherited item, items and template links are removed, leaving only a Query URI
        /// template. Before API version 5, the signal id is a path segment and extra ids go in
        /// intersectIds. From version 5, they go in a signal parameter.
        /// </summary>
        protected override ResourceGroup DescribeResourceGroup()
        {
            var rg = base.DescribeResourceGroup();
            rg.Links.Remove("Item");
            rg.Links.Remove("Items");
            rg.Links.Remove("Template");
            if (AcceptedApiVersion < 5)
            {
                rg.Links.Add("Query", Qualify("{/signalId}{?q,intersectIds,rangeStartUtc,rangeEndUtc,defer,format,timeoutMS}"));
            }
            else
            {
                rg.Links.Add("Query", Qualify("{?q,signal,rangeStartUtc,rangeEndUtc,defer,format,timeoutMS}"));
            }
            return rg;
        }

        async Task<Response> Query(Signal signal = null)
        {
            TimeSpan? timeout = null;
            // A timeoutMS of 5000 gives a five-second timeout, while zero or a negative value
            // leaves no timeout. Text that is not an integer makes int.Parse throw.
            var timeoutMs = (string) Request.Query.timeoutMS;
            if (!string.IsNullOrWhiteSpace(timeoutMs))
            {
                var ms = int.Parse(timeoutMs);
                if (ms > 0) timeout = TimeSpan.FromMilliseconds(ms);
            }

            var defer = (bool) Request.Query.defer;
            var query = (string) Request.Query.q;
            // The format is taken from the explicit format parameter first, then the first Accept
            // header value, then application/json. ExecuteQuery only picks CSV for exactly
            // "text/csv", so any other value yields JSON.
            var format = (string) Request.Query.format ?? Request.Headers.Accept.FirstOrDefault()?.Item1 ?? "application/json";
            if (string.IsNullOrWhiteSpace(query))
                return BadRequest("A query parameter `q` must be supplied.");

            DateTime? rangeStartUtc = OptionalDateTimeQuery(Request.Query.rangeStartUtc);
            DateTime? rangeEndUtc = OptionalDateTimeQuery(Request.Query.rangeEndUtc);
            string intersectIds;
            // Older API versions name the extra signal ids intersectIds, and newer ones name them
            // signal.
            if (AcceptedApiVersion < 5)
            {
                intersectIds = (string) Request.Query.intersectIds;
            }
            else
            {
                intersectIds = (string) Request.Query.signal;
            }

            // The filter is computed once here and captured by both the immediate and the deferred
            // paths.
            var filter = UserProvidedFilters.CombineAndRestrictFilter(DocumentSession, CurrentPrincipal, signal, intersectIds);

            // If we're not deferring, wrap the query in a worker, directing the result to the
            // same HTTP response.
            if (!defer)
            {
                Response result = null;
                // This only shortens the worker's description: a 45-character query shows as its
                // first 30 characters followed by "...".
                var desc = query.Length > 30 ? query.Substring(0, 30) + "..." : query;
                var timing = timeout != null ? "timeout " + timeout.Value : "no timeout";
                // The worker lambda stores its response in result, so result is only read after
                // Run has been awaited.
                await _workerPool.Value.Run(
                    $"Execute query `{desc}` for {CurrentPrincipal} ({timing})",
                    ct => result = ExecuteQuery(_componentContext.Value, ct, timeout, query, rangeStartUtc, rangeEndUtc, filter, format),
                    true);

                return result;
            }

            // The queue later supplies its own component context and cancellation token. The id it
            // returns is the only handle the client gets, through the Render link.
            var id = _deferred.Value.Add((ctx, cancel) => ExecuteQuery(ctx, cancel, timeout, query, rangeStartUtc, rangeEndUtc, filter, format));
            var opaque = new DeferredRequestEntity();
            opaque.Links.Add("Render", QualifyIn("deferred", "/" + id));
            return Json(opaque);
        }

        // When the query fails, the JSON result carries an "Error" property along with the
        // reasons and a suggestion.
        static Response FormatJsonResponse(QueryResult result)
        {
            if (result.HasErrors)
            {
                var errorResponse = new QueryResultPart
                {
                    Error = "The query could not be executed.",
                    Reasons = result.Errors,
                    Suggestion = result.Suggestion
                };

                var errorResult = SeqNancyModule.JsonStatic(errorResponse);
                // A failed query is sent as 400, with the error text, reasons and suggestion in
                // the body.
                errorResult.StatusCode = HttpStatusCode.BadRequest;

                return errorResult;
            }

            // Responses come back in 3 flavours: simple 2-d tables, timeseries, and time slices
            var ret = new QueryResultPart
            {
                Columns = result.Columns,
                Rows = result.Rowset,
                Slices = result.Slices?.Select(MapSlice).ToArray(),
                Series = result.Series?.Select(s => new TimeseriesPart
                {
                    Key = s.Key,
                    Slices = s.Slices.Select(MapSlice).ToArray()
                }).ToArray(),
                Statistics = new QueryExecutionStatisticsPart
                {
                    ElapsedMilliseconds = result.Statistics.Elapsed.TotalMilliseconds,
                    MatchingEventCount = result.Statistics.MatchingEventCount,
                    ScannedEventCount = result.Statistics.ScannedEventCount,
                    UncachedSegmentsScanned = result.Statistics.UncachedSegmentsScanned
                }
            };

            return SeqNancyModule.JsonStatic(ret);
        }

        /// <summary>
        /// The body delegate captures result and builds the CSV text only when the response stream
        /// is written.
        /// </summary>
        static Response FormatCsvResponse(QueryResult result)
        {
            // Generation is deferred until the response is written to the socket.
            return new Response
            {
                ContentType = "text/csv",
                Contents = s =>
                {
                    var writer = new StreamWriter(s);

                    // The first matching shape wins, in this order: errors, plain rowset,
                    // single-dimension slices, then multi-dimension series.
                    if (result.HasErrors)
                    {
                        Csv.WriteRow(writer, "Error");
                        Csv.WriteRow(writer, "The query could not be executed.");
                        foreach (var err in result.Errors)
                            Csv.WriteRow(writer, err);
                    }
                    else if (result.Rowset != null)
                    {
                        // Simple tabular data

                        Csv.WriteRow(writer, result.Columns);
                        foreach (var row in result.Rowset)
                        {
                            Csv.WriteRow(writer, CsvDisplay(row));
                        }
                    }
                    else if (result.Slices != null)
                    {
                        // Timeseries at a single dimension

                        Csv.WriteRow(writer, new [] { "time" }.Concat(result.Columns));

                        // A slice without rows still gets a line with its time and one empty cell
                        // per column. For columns [count], that line is the time followed by a
                        // single blank cell.
                        var blankColumns = result.Columns.Select(c => "").ToArray();
                        foreach (var slice in result.Slices)
                        {
                            var rows = false;
                            foreach (var row in slice.Rowset)
                            {
                                rows = true;
                                Csv.WriteRow(writer, new [] {slice.SliceStartUtc.ToApiString()}.Concat(CsvDisplay(row)));
                            }

                            if (!rows)
                                Csv.WriteRow(writer, new[] { slice.SliceStartUtc.ToApiString() }.Concat(blankColumns));
                        }
                    }
                    else if (result.Series != null)
                    {
                        // Timeseries with multiple dimensions

                        Csv.WriteRow(writer, MergeColumns(result.Columns, result.Series.FirstOrDefault()));

                        foreach (var series in result.Series)
                        {
                            foreach (var slice in series.Slices)
                            {
                                // The padding has one blank per key element, so an empty slice
                                // yields the key values, the time and that many blanks.
                                var blankColumns = result.Columns.Take(series.Key.Length).Select(c => "").ToArray();
                                var rows = false;
                                foreach (var row in slice.Rowset)
                                {
                                    rows = true;
                                    Csv.WriteRow(writer, series.Key.Concat(new []{slice.SliceStartUtc.ToApiString()}).Concat(CsvDisplay(row)));
                                }

                                if (!rows)
                                    Csv.WriteRow(writer, series.Key.Concat(new[] { slice.SliceStartUtc.ToApiString() }).Concat(blankColumns));
                            }
                        }
                    }


                    else
                    {
                        // A result that matches none of the shapes throws while the body is being
                        // written, after the headers are chosen.
                        throw new NotImplementedException("Query result set does not conform to any expected pattern.");
                    }

                    // The StreamWriter buffers its output, so it must be flushed before the
                    // response stream for its text to reach the client.
                    writer.Flush();
                    s.Flush();
                },
                Headers =
                {
                    { "Content-Disposition",
                    $"attachment; filename=export-{DateTime.UtcNow.Ticks:x}.csv" }
                }
            };
        }

        /// <summary>
        /// Values are yielded lazily, one per cell. Dictionaries and object arrays are serialized
        /// to JSON text so each fits in a single CSV cell, and other values pass through unchanged
        /// to Csv.WriteRow.
        /// </summary>
        static IEnumerable<object> CsvDisplay(IEnumerable<object> data)
        {
            foreach (var item in data)
            {
                // Render dictionaries/events as objects and arrays as arrays.
                if (item is IReadOnlyDictionary<string, object> obj)
                    yield return JsonConvert.SerializeObject(obj);
                else if (item is object[] arr)
                    yield return JsonConvert.SerializeObject(arr);
                else
                    yield return item;
            }
        }

        /// <summary>
        /// This assumes the columns list the key columns first and then the value columns. For
        /// columns [Level, count] and a one-element key, it yields Level, time, count.
        /// </summary>
        static IEnumerable<object> MergeColumns(string[] columns, Timeseries firstSeries)
        {
            if (firstSeries == null)
                yield break;

            var i = 0;
            while (i < firstSeries.Key.Length)
            {
                yield return columns[i];
                i += 1;
            }

            yield return "time";

            while (i < columns.Length)
            {
                yield return columns[i];
                i += 1;
            }
        }

        /// <summary>
        /// Converts a slice for the JSON response, formatting its start time with ToApiString and
        /// passing its rows through.
        /// </summary>
        static TimeSlicePart MapSlice(TimeSlice s)
        {
            return new TimeSlicePart
            {
                Time = s.SliceStartUtc.ToApiString(),
                Rows = s.Rowset
            };
        }

        Response ExecuteQuery(
            IComponentContext ctx,
            CancellationToken cancel,
            TimeSpan? timeout,
            string query,
            DateTime? rangeStartUtc,
            DateTime? rangeEndUtc,
            string filter,
            string format)
        {
            // The store is resolved from the supplied context, which is the module's container
            // when the query runs now and the queue's context when it is deferred.
            var executor = ctx.Resolve<IDataStore>();

            var localCancel = new CancellationTokenSource();
            if (timeout != null)
                localCancel.CancelAfter(timeout.Value);

            // The linked token stops the query when either the timeout fires or the caller's token
            // is cancelled.
            var linkedCancel = CancellationTokenSource.CreateLinkedTokenSource(localCancel.Token, cancel);

            try
            {
                var result = executor.Query(query, linkedCancel.Token, rangeStartUtc, rangeEndUtc, filter);

                if (format == "text/csv")
                    return FormatCsvResponse(result);

                return FormatJsonResponse(result);
            }
            catch (OperationCanceledException)
            {
                return BadRequest($"The query execution timeout of {timeout} was reached.");
            }
        }

        protected override bool IsAuthorized()
        {
            // Reading event data requires the read permission; the filter built in Query then
            // restricts the results further.
            return CurrentPrincipal.Has(Permission.Read);
        }
    }
}
