/*
 * Serves a "data" HTTP resource that runs a query string against the event data store and returns
 * the result as JSON or CSV. Each route calls Query, with no signal, with a new signal built from
 * the request body, or with the result of LoadAndCheck for a signal id. Query reads the
 * query-string parameters, builds a combined filter, and captures execution plus formatting in one
 * delegate. Without defer the delegate runs on the worker pool and its response is returned. With
 * defer it is queued, and a link for rendering it later is returned instead. The CSV layout
 * depends on which of rowset, slices or series the result carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Flare.Queries;
using Flare.Queries.Executor;
using Nancy;
using Newtonsoft.Json;
using Seq.Api.Data;
using Seq.Api.Model;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Filtering;
using Seq.Server.Util;
using Seq.Server.Web.Api.Events;
using Seq.Server.Web.Api.Signals;
#pragma warning disable 1998

namespace Seq.Server.Web.Api.Data
{
    class DataModule : SignalContentModule
    {
        /// <summary>
        /// Each dependency is resolved only when its Value is first read; the component context is
        /// handed to the query delegate at the moment it runs.
        /// </summary>
        readonly Lazy<IComponentContext> _componentContext;
        readonly Lazy<DeferredResponseQueue> _deferred;
        readonly Lazy<Flare.Workers.WorkerPool> _workerPool;

        public DataModule(Lazy<IComponentContext> componentContext, Lazy<DeferredResponseQueue> deferred, Lazy<Flare.Workers.WorkerPool> workerPool)
            : base("data")
        {
            _componentContext = componentContext;
            _deferred = deferred;
            _workerPool = workerPool;

            // The root GET runs the query without a signal; the async flag makes Nancy await the
            // returned task.
            Get["/", true] = async (_, ct) => await Query();
            // The posted signal is mapped to a new document and used only to shape the filter for
            // this request.
            Post["", true] = async (_, ct) => await Query(ReadBody<SignalEntity>().MapToNewDocument());
            Get["/{signalId}", true] = async (p, ct) => await Query(LoadAndCheck((string)p.signalId));
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var graph = base.DescribeResourceGroup();
            graph.Links.Remove("Item");
            graph.Links.Remove("Items");
            graph.Links.Remove("Template");
            // Replaces the inherited item links with a single URI template naming the optional
            // signal id segment and every query parameter Query reads.
            graph.Links.Add("Query", Qualify("{/signalId}{?q,intersectIds,rangeStartUtc,rangeEndUtc,defer,format,timeoutMS}", true));
            return graph;
        }

        async Task<Response> Query(Signal signal = null)
        {
            // A null timeout means the query may run until the caller's token cancels it.
            TimeSpan? timeout = null;
            var timeoutMilliseconds = (string)Request.Query.timeoutMS;
            if (!string.IsNullOrWhiteSpace(timeoutMilliseconds))
            {
                // int.Parse throws on non-numeric text; zero or negative values leave the timeout
                // unset, so timeoutMS=5000 gives five seconds and timeoutMS=0 gives none.
                var t = int.Parse(timeoutMilliseconds);
                if (t > 0)
                    timeout = TimeSpan.FromMilliseconds(t);
            }

            var defer = (bool)Request.Query.defer;

            // An explicit format parameter wins, then the first Accept media type, then JSON;
            // Accept: text/csv yields CSV unless format says otherwise.
            var format = (string)Request.Query.format
                         ?? Request.Headers.Accept.FirstOrDefault()?.Item1
                         ?? "application/json";

            var query = (string)Request.Query.q;

            // A blank query is rejected before any filter is built or work is scheduled.
            if (string.IsNullOrWhiteSpace(query))
                return BadRequest("A query parameter `q` must be supplied.");

            DateTime? rangeStartUtc = OptionalDateTimeQuery(Request.Query.rangeStartUtc);
            DateTime? rangeEndUtc = OptionalDateTimeQuery(Request.Query.rangeEndUtc);
            // The filter is computed on the request path, before the delegate, so the delegate
            // only captures the finished value.
            var filter = UserProvidedFilters.CombineAndRestrictFilter(DocumentSession,
                CurrentPrincipal,
                signal,
                (string)Request.Query.intersectIds);

            // The same delegate serves both paths: the worker pool and the deferred queue each
            // supply the context and a cancellation token.
            Func<IComponentContext, CancellationToken, Response> queryAndFormatResponse = (ctx, cancel) =>
            {
                var dataStore = ctx.Resolve<IDataStore>();
                var timeoutSource = new CancellationTokenSource();
                if (timeout.HasValue)
                    timeoutSource.CancelAfter(timeout.Value);
                // The linked token cancels when either the timeout elapses or the supplied token
                // fires.
                var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, cancel);
                try
                {
                    var queryResult = dataStore.Query(query, linked.Token, rangeStartUtc, rangeEndUtc, filter);
                    // Only the exact string "text/csv" selects CSV; any other value, such as
                    // "text/plain", falls through to JSON.
                    if (format == "text/csv")
                        return FormatCsvResponse(queryResult);
                    return FormatJsonResponse(queryResult);
                }
                catch (OperationCanceledException)
                {
                    return BadRequest($"The query execution timeout of {timeout} was reached.");
                }
            };

            if (!defer)
            {
                Response result = null;
                var q = query;
                // Shortens the query for the worker description only, so a 45-character query
                // shows its first 30 characters plus "...".
                if (q.Length > 30) q = q.Substring(0, 30) + "...";
                var to = timeout.HasValue ? "timeout " + timeout.Value : "no timeout";
                // The callback stores its response in the captured local, which is read once the
                // awaited run completes.
                await _workerPool.Value.Run($"Execute query `{q}` for {CurrentPrincipal} ({to})", ct => { result = queryAndFormatResponse(_componentContext.Value, ct); });
                return result;
            }

            // The queue returns a handle, and the Render link points at that handle under the
            // deferred module.
            var handle = _deferred.Value.Add(queryAndFormatResponse);
            var output = new DeferredRequestEntity();
            output.Links.Add("Render", QualifyIn("deferred", "/" + handle));
            return Json(output);
        }

        private static Response FormatJsonResponse(QueryResult result)
        {
            // On errors the body carries only the message, reasons and suggestion, and the status
            // is set to 400.
            if (result.HasErrors)
            {
                var onlyErrors = new QueryResultPart
                {
                    Error = "The query could not be executed.",
                    Reasons = result.Errors,
                    Suggestion = result.Suggestion
                };
                var badRequest = JsonStatic(onlyErrors);
                badRequest.StatusCode = HttpStatusCode.BadRequest;
                return badRequest;
            }

            // Slices and Series use null-propagation, so whichever result shape is absent
            // serializes as null.
            var serialized = new QueryResultPart
            {
                Columns = result.Columns,
                Rows = (object[][])result.Rowset,
                Slices = result.Slices?.Select(MapSlice).ToArray(),
                Series = result.Series?.Select(s => new TimeseriesPart
                {
                    Key = (object[])s.Key,
                    Slices = s.Slices.Select(MapSlice).ToArray(),
                }).ToArray(),
                Statistics = new QueryExecutionStatisticsPart
                {
                    ElapsedMilliseconds = result.Statistics.Elapsed.TotalMilliseconds,
                    MatchingEventCount = result.Statistics.MatchingEventCount,
                    ScannedEventCount = result.Statistics.ScannedEventCount,
                    UncachedSegmentsScanned = result.Statistics.UncachedSegmentsScanned,
                }
            };

            return JsonStatic(serialized);
        }

        private static Response FormatCsvResponse(QueryResult result)
        {
            // The body is written through the Contents callback when the response is sent. CSV
            // error output therefore becomes ordinary rows, and no error status is set here.
            return new Response
            {
                ContentType = "text/csv",
                Contents = s =>
                    {
                        // The writer is flushed at the end but not disposed, so it never closes
                        // the response stream.
                        var writer = new StreamWriter(s);

                        // Branches are tried in order: errors, flat rowset, slices, series. A
                        // result matching none of them throws while the body is being written.
                        if (result.HasErrors)
                        {
                            Csv.WriteRow(writer, "Error");
                            Csv.WriteRow(writer, "The query could not be executed.");
                            foreach (var error in result.Errors)
                                Csv.WriteRow(writer, error);
                        }
                        else if (result.Rowset != null)
                        {
                            Csv.WriteRow(writer, result.Columns);
                            foreach (var row in ((IEnumerable<object[]>)result.Rowset))
                                Csv.WriteRow(writer, CsvDisplay(row));
                        }
                        else if (result.Slices != null)
                        {
                            // The header is "time" followed by the query columns.
                            Csv.WriteRow(writer, new object[] { "time" }.Concat(result.Columns));

                            // When no results are returned at all, pad with the right number of empty strings.
                            var nullPad = result.Columns.Select(c => "");
                            foreach (var slice in result.Slices)
                            {
                                var foundOne = false;
                                foreach (var row in ((IEnumerable<object[]>)slice.Rowset))
                                {
                                    foundOne = true;
                                    Csv.WriteRow(
                                        writer,
                                        new[] { slice.SliceStartUtc.ToApiString() }.Concat(CsvDisplay(row)));
                                }
                                // An empty slice still gets a row; with three columns it is the
                                // slice time followed by three empty cells.
                                if (!foundOne)
                                    Csv.WriteRow(
                                        writer,
                                        new[] { slice.SliceStartUtc.ToApiString() }.Concat(nullPad));
                            }
                        }
                        else if (result.Series != null)
                        {
                            // The header is taken from the first series' key length; for columns
                            // [host, count] with a one-element key it reads host, time, count.
                            Csv.WriteRow(
                                writer,
                                MergeColumns(result.Columns, result.Series.FirstOrDefault())
                            );

                            foreach (var series in result.Series)
                            {
                                // When no results are returned at all, pad with the right number of empty strings.
                                var nullPad = result.Columns.Take(((Array)series.Key).Length).Select(c => "");

                                foreach (var slice in series.Slices)
                                {
                                    var foundOne = false;
                                    foreach (var row in (IEnumerable<object[]>)slice.Rowset)
                                    {
                                        foundOne = true;
                                        // Each row is the series key values, then the slice start
                                        // time, then the row's values.
                                        Csv.WriteRow(
                                            writer,
                                            ((IEnumerable<object>)(object[])series.Key).Concat(new object[] { slice.SliceStartUtc.ToApiString() })
                                            .Concat(CsvDisplay((object[])row)));
                                    }
                                    if (!foundOne)
                                        Csv.WriteRow(
                                            writer,
                                            ((IEnumerable<object>)(object[])series.Key).Concat(new object[] { slice.SliceStartUtc.ToApiString() })
                                            .Concat(nullPad));
                                }
                            }
                        }
                        else
                        {
                            throw new NotImplementedException("Query result set does not conform to any expected pattern.");
                        }

                        // Flushes the writer's buffer into the stream before the stream itself is
                        // flushed.
                        writer.Flush();
                        s.Flush();
                    },
                Headers = { { "Content-Disposition", string.Format("attachment; filename=export-{0:x}.csv", DateTime.UtcNow.Ticks) } }
            };
        }

        /// <summary>
        /// Dictionaries and arrays are written as JSON text so each fits in one cell; a dictionary
        /// with a=1 becomes {"a":1}, and other values pass through unchanged.
        /// </summary>
        static IEnumerable<object> CsvDisplay(IEnumerable<object> data)
        {
            foreach (var item in data)
            {
                var dictionary = item as IReadOnlyDictionary<string, object>;
                if (dictionary != null)
                {
                    yield return JsonConvert.SerializeObject(dictionary);
                    continue;
                }
                var objects = item as object[];
                if (objects != null)
                {
                    yield return JsonConvert.SerializeObject(objects);
                    continue;
                }
                yield return item;
            }
        }

        static IEnumerable<object> MergeColumns(string[] columns, Timeseries firstSeries)
        {
            // With no series the header yields nothing.
            if (firstSeries is null) yield break;

            // The index carries over between loops, so the key columns come first, "time" is
            // inserted after them, and the remaining columns follow.
            int i = 0;
            for (; i < ((Array)firstSeries.Key).Length; ++i)
                yield return columns[i];

            yield return "time";
            for (; i < columns.Length; ++i)
                yield return columns[i];
        }

        /// <summary>
        /// Converts the slice start to the API string form and exposes its rowset as a jagged array
        /// for JSON.
        /// </summary>
        private static TimeSlicePart MapSlice(TimeSlice s)
        {
            return new TimeSlicePart
            {
                Time = s.SliceStartUtc.ToApiString(),
                Rows = (object[][])s.Rowset
            };
        }

        protected override bool IsAuthorized()
        {
            // Every request passes this check; any narrowing of visible data happens through the
            // filter built in Query.
            return true;
        }
    }
}
