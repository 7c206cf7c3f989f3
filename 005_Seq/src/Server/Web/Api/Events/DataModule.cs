/*
 * Runs a query string against the data store, optionally narrowed by a stored or posted signal,
 * and returns the outcome as JSON or CSV. Query reads the timeout, defer, format, time range and
 * intersect parameters and builds the filter on the request thread. It then wraps execution in a
 * closure that resolves the data store from the context it is given. Without defer the closure
 * runs on the worker pool and the request waits for it; with defer it is queued and the caller
 * gets a link under "deferred" to fetch the result later. FormatJsonResponse and FormatCsvResponse
 * shape the result, and the CSV form handles plain rowsets, time slices and keyed series.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using Seq.Api.Data;
using Seq.Api.Model;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Authentication;
using Seq.Server.Features.Filtering;
using Seq.Server.Util;
using Seq.Server.Web.Api.Signals;
using Seq.Server.Web.Shared;
using Seq.Storage;
using Seq.Storage.Queries;
using Seq.Storage.Queries.Executor;
using Seq.Workers;
using Nancy;

namespace Seq.Server.Web.Api.Events
{
    public class DataModule : SignalContentModule
    {
        /// <summary>
        /// Dependencies are lazy, so each is resolved only when a request first touches it.
        /// </summary>
        private readonly Lazy<IComponentContext> _componentContext;
        private readonly Lazy<DeferredResponseQueue> _deferred;
		private readonly Lazy<WorkerPool> _workerPool;
		
        public DataModule(Lazy<IComponentContext> componentContext, Lazy<DeferredResponseQueue> deferred, Lazy<WorkerPool> workerPool) : base("data")
        {
            _componentContext = componentContext;
            _deferred = deferred;
			_workerPool = workerPool;

            // The GET route runs unrestricted by a signal, the POST route maps a signal from the
            // body, and the third route loads a signal by id through LoadAndCheck.
            Get["/", true] = async (_, ct) => await Query();
            Post["", true] = async (_, ct) => await Query(SignalsModule.MapToNewDocument(this.ReadBody<SignalEntity>()));
            Get["/{signalId}", true] = async (p, ct) => await Query(LoadAndCheck((string)p.signalId));
        }

		/// <summary>
		/// Drops the inherited Item, Items and Template links and advertises one Query URI template
		/// listing every parameter Query reads.
		/// </summary>
		protected override ResourceGroup DescribeResourceGroup()
		{
		    var resources = base.DescribeResourceGroup();

		    resources.Links.Remove("Item");
		    resources.Links.Remove("Items");
		    resources.Links.Remove("Template");

		    resources.Links.Add("Query", Qualify("{/signalId}{?q,intersectIds,rangeStartUtc,rangeEndUtc,defer,format,timeoutMS}"));
		    return resources;
		}

		async Task<Response> Query(Signal signal = null)
        {
            TimeSpan? timeout = null;
            var timeoutKeys = (string) Request.Query.timeoutMS;
            int timeoutMs;
            // Only a positive value sets a timeout, so "5000" gives five seconds while "0" or a
            // negative value means none; non-numeric text makes int.Parse throw.
            if (!string.IsNullOrWhiteSpace(timeoutKeys) && (timeoutMs = int.Parse(timeoutKeys)) > 0)
                timeout = TimeSpan.FromMilliseconds(timeoutMs);

            var defer = (bool) Request.Query.defer;
            // The format comes from the query string, then from the first Accept header entry,
            // then defaults to JSON; only an exact "text/csv" selects CSV.
            var format = (string) Request.Query.format ?? Request.Headers.Accept.FirstOrDefault()?.Item1 ?? "application/json";

            var query = (string) Request.Query.q;
            // A missing or blank `q` is rejected before any filter or worker is involved.
            if (string.IsNullOrWhiteSpace(query))
                return BadRequest("A query parameter `q` must be supplied.");
			           
            DateTime? rangeStartUtc = OptionalDateTimeQuery(Request.Query.rangeStartUtc);
            DateTime? rangeEndUtc = OptionalDateTimeQuery(Request.Query.rangeEndUtc);
            var intersectIds = (string)Request.Query.intersectIds;

			var filter = UserProvidedFilters.CombineAndRestrictFilter(DocumentSession, CurrentPrincipal, signal, intersectIds);
           
			// The closure receives its context and token as arguments so the same code can run
			// inline on the worker pool or later from the deferred queue; every request value it
			// uses is captured here.
			Func<IComponentContext, CancellationToken, Response> calculate = (ctx, cancel) =>
            {
                var data = ctx.Resolve<IDataStore>();

                var timeoutCts = new CancellationTokenSource();
                if (timeout.HasValue)
                    timeoutCts.CancelAfter(timeout.Value);

                // The linked token is cancelled when either the timeout elapses or the supplied
                // token is cancelled.
                var lnkCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancel);
                try
                {
                    var result = data.Query(query, rangeStartUtc, rangeEndUtc, filter, lnkCts.Token);

                    return format == "text/csv" ?
                        FormatCsvResponse(result) :
                        FormatJsonResponse(result);
                }
                catch (OperationCanceledException)
                {
                    // Every OperationCanceledException from the query ends here as a 400 response.
                    return BadRequest($"The query execution timeout of {timeout} was reached.");
                }
            };

		    if (!defer)
		    {
		        Response result = null;
		        var queryLabel = query;
		        // Keeps the worker label short: a 45-character query shows its first 30 characters
		        // followed by "...".
		        if (queryLabel.Length > 30)
		            queryLabel = queryLabel.Substring(0, 30) + "...";

		        var timeoutLabel = timeout.HasValue ? "timeout " + timeout.Value : "no timeout";

		        // The callback stores its response in the captured variable, which is returned
		        // once the awaited run completes.
		        await _workerPool.Value.Run($"Execute query `{queryLabel}` for {CurrentPrincipal} ({timeoutLabel})", ct =>
		        {
		            result = calculate(_componentContext.Value, ct);
		        }, wait: true);

                return result;
			}

			// The queue returns an id for the stored closure, and the response links to it as
			// deferred/{id} under "Render".
			var id = _deferred.Value.Add(calculate);
			return Json(new DeferredRequestEntity { Links = { { "Render", QualifyIn("deferred", "/" + id) } } });
        }

        static Response FormatJsonResponse(QueryResult result)
        {
            // Errors become a 400 carrying the reasons and any suggestion, instead of result data.
            if (result.HasErrors)
                return JsonStatic(new QueryResultPart { Error = "The query could not be executed.", Reasons = result.Errors, Suggestion = result.Suggestion }).WithStatusCode(HttpStatusCode.BadRequest);

            // Slices and series are mapped only when present, so a plain rowset result leaves both
            // null.
            var part = new QueryResultPart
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

            return JsonStatic(part);
        }

        static Response FormatCsvResponse(QueryResult result)
        {
            // The body is written lazily when the response is sent, and the download name uses the
            // current UTC tick count in hex.
            return new Response
            {
                ContentType = "text/csv",
                Contents = s =>
                {
                    var sw = new StreamWriter(s);

                    // The branches are tried in order (errors, rowset, slices, series); the first
                    // that applies decides the layout, and a result matching none throws.
                    if (result.HasErrors)
                    {
                        Csv.WriteRow(sw, "Error");
                        Csv.WriteRow(sw, "The query could not be executed.");
                        foreach (var error in result.Errors)
                            Csv.WriteRow(sw, error);
                    }
                    else if (result.Rowset != null)
                    {
                        Csv.WriteRow(sw, result.Columns);
                        foreach (var r in result.Rowset)
                            Csv.WriteRow(sw, CsvDisplay(r));
                    }
                    else if (result.Slices != null)
                    {
                        // Time-sliced output gets a leading "time" column, and every row is
                        // prefixed with its slice's start.
                        Csv.WriteRow(sw, (new object[] { "time" }).Concat(result.Columns));
                        var emptyRow = result.Columns.Select(c => (object)"").ToArray();
                        foreach (var slice in result.Slices)
                        {
                            var first = false;
                            foreach (var r in slice.Rowset)
                            {
                                first = true;
                                Csv.WriteRow(sw, (new [] { slice.SliceStartUtc.ToApiString() }).Concat(CsvDisplay(r)));
                            }

                            // A slice with no rows still emits one row of blanks, so every slice
                            // time appears in the file.
                            if (!first)
                                Csv.WriteRow(sw, (new[] { slice.SliceStartUtc.ToApiString() }).Concat(emptyRow));
                        }
                    }
                    else if (result.Series != null)
                    {
                        // The header puts the series key columns first, then "time", then the
                        // rest; with columns [host, count] and a one-part key it reads
                        // host,time,count.
                        Csv.WriteRow(sw, MergeColumns(result.Columns, result.Series.FirstOrDefault()));
                        foreach (var series in result.Series)
                        {
                            // Blank values pad the row written for a slice that has no rows of its
                            // own.
                            var seriesColumns = result.Columns.Take(series.Key.Length).Select(c => (object) "").ToArray();
                            foreach (var slice in series.Slices)
                            {
                                var first = false;
                                foreach (var r in slice.Rowset)
                                {
                                    first = true;
                                    // Each series row is its key values, then the slice start,
                                    // then the row's values.
                                    Csv.WriteRow(sw, ((object[])series.Key).Concat(new object[] { slice.SliceStartUtc.ToApiString() }).Concat(CsvDisplay(r)));
                                }

                                if (!first)
                                    Csv.WriteRow(sw, ((object[])series.Key).Concat(new object[] { slice.SliceStartUtc.ToApiString() }).Concat(seriesColumns));
                            }
                        }
                    }
                    else
                        throw new NotImplementedException("Query result set does not conform to any expected pattern.");

                    sw.Flush();
                    s.Flush();
                },
                Headers = { { "Content-Disposition", $"attachment; filename=export-{DateTime.UtcNow.Ticks:x}.csv" } }
            };
        }

        /// <summary>
        /// Dictionaries and object arrays are turned into JSON text so each fits in a single CSV
        /// cell; any other value is passed through as is.
        /// </summary>
        private static IEnumerable<object> CsvDisplay(IEnumerable<object> data)
        {
            foreach (var item in data)
            {
                var d = item as IReadOnlyDictionary<string, object>;
                if (d != null)
                    yield return JsonConvert.SerializeObject(d);
                else
                {
                    var arr = item as object[];
                    if (arr != null)
                        yield return JsonConvert.SerializeObject(arr);
                    else
                        yield return item;
                }
            }
        }

        /// <summary>
        /// Assumes the key columns lead the column list; a null first series yields an empty
        /// header.
        /// </summary>
        static IEnumerable<object> MergeColumns(string[] columns, Timeseries firstSeries)
        {
            if (firstSeries == null)
                yield break;

            int i;
            for (i = 0; i < firstSeries.Key.Length; ++i)
                yield return columns[i];

            yield return "time";

            for (; i < columns.Length; ++i)
                yield return columns[i];
        }

        /// <summary>
        /// Converts a slice to its API shape with the start time as an API string and the rows
        /// unchanged.
        /// </summary>
        static TimeSlicePart MapSlice(TimeSlice s)
        {
            return new TimeSlicePart
            {
                Time = s.SliceStartUtc.ToApiString(),
                Rows = s.Rowset
            };
        }

        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
