/*
 * Serves the HTTP API for reading, deleting, charting and exporting stored log events, with routes
 * that each turn a signal (stored, posted in the body or a built-in one) plus query-string options
 * into a call on the event data store. Signal-based routes first merge the signal, any extra
 * signal ids and the free-text filter into one filter string with GetIntersectedSignalsFilter.
 * That filter then drives either a paged event read (QueryEvents), a delete, a grouped-count SQL
 * query (Histogram) or a CSV export (Tabulate). Read results become API entities through ToEntity
 * and its token and property helpers, or become CLEF text through ToClef. Reading routes call
 * CheckLicense first, and DELETE requests need an administrator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Flare;
using Flare.Events;
using Flare.Events.Semantics;
using Flare.Queries;
using Flare.Queries.Deprecated;
using Flare.Queries.Executor;
using Flare.Storage;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Events;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Server.Extensibility.Storage;
using Seq.Server.Features.Filtering;
using Seq.Server.Features.Licensing;
using Seq.Server.Storage;
using Seq.Server.Util;
using Seq.Server.Web.Api.Signals;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.Server.Web.Api.Events
{
    /// <summary>
    /// Nancy module mounted under "events"; the base class supplies GetMany/GetSingle routing,
    /// Qualify, query helpers and the document session used here.
    /// </summary>
    class EventsModule : SignalContentModule
    {
        /// <summary>
        /// Dependencies are Lazy so they are resolved only when a route actually uses them.
        /// </summary>
        readonly Lazy<DataStore> _events;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<DeferredResponseQueue> _deferred;
        readonly Lazy<IComponentContext> _componentContext;
        /// <summary>
        /// Page size used by QueryEvents when the request has no count parameter.
        /// </summary>
        const int DefaultCount = 30;

        public EventsModule(
            Lazy<DataStore> events,
            Lazy<LicenseStatusTracker> licenseStatus,
            Lazy<DeferredResponseQueue> deferred,
            Lazy<IComponentContext> componentContext)
            : base("events")
        {
            _events = events;
            _licenseStatus = licenseStatus;
            _deferred = deferred;
            _componentContext = componentContext;

            // With no signal id, events are read through a new unsaved signal named "All Events",
            // so only the intersect ids and filter restrict the result.
            Get["/signal"] = p => InSignal(new Data.Documents.Signals.Signal("All Events"));

            Get["/signal/{signalId}"] = p => InSignal(LoadAndCheck(p.signalId));
            // POST and DELETE take the signal definition from the request body instead of loading
            // a stored one, so unsaved signals can be queried or purged.
            Post["/signal"] = p => InSignal(SignalsModule.MapToNewDocument(ReadBody<SignalEntity>()));
            Delete["/signal"] = p => DeleteInSignal(SignalsModule.MapToNewDocument(ReadBody<SignalEntity>()));

            Post["/histogram"] = p => Histogram(SignalsModule.MapToNewDocument(ReadBody<SignalEntity>()));
            Get["/histogram/{signalId}"] = p => Histogram(LoadAndCheck(p.signalId));

            Post["/tabulate"] = p => Tabulate(SignalsModule.MapToNewDocument(ReadBody<SignalEntity>()));
            Get["/tabulate/{signalId}"] = p => Tabulate(LoadAndCheck(p.signalId));
        }

        /// <summary>
        /// Replaces the base class's generic link templates with ones that list the query
        /// parameters this module reads, so clients can expand them.
        /// </summary>
        protected override Seq.Api.Model.ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();

            group.Links.Remove("Item");
            group.Links.Remove("Items");
            group.Links.Remove("Template");

            group.Links.Add("Item", Qualify("/{id}{?download,render,clef}"));
            group.Links.Add("Items", Qualify("{?filter,count,startAtId,afterId,fromDateUtc,toDateUtc,shortCircuitAfter,render,clef}"));
            group.Links.Add("InSignal", Qualify("/signal{/signalId}{?intersectIds,filter,count,startAtId,afterId,fromDateUtc,toDateUtc,shortCircuitAfter,render,clef}"));
            // The histogram link is advertised only to clients below API version 4, though its
            // routes are registered for all versions.
            if (AcceptedApiVersion < 4)
            {
                group.Links.Add("Histogram", Qualify("/histogram{/signalId}{?intersectIds,filter,fromDateUtc,toDateUtc,tick,tzoffset}"));    
            }
            group.Links.Add("Tabulate", Qualify("/tabulate{/signalId}{?intersectIds,filter,fromDateUtc,toDateUtc,defer}"));
            group.Links.Add("DeleteInSignal", Qualify("/signal{?intersectIds,filter,fromDateUtc,toDateUtc}"));
            group.Links.Add("Raw", Qualify("/raw{?clef}"));
            group.Links.Add("Stream", new Link(GetApplicationBaseUrl().ToString().Replace("http", "ws").TrimEnd('/') + "/" + ModulePath + "/stream{?filter,intersectIds}", true));

            return group;
        }

        /// <summary>
        /// A clef=true query returns newline-separated CLEF text; otherwise it returns a result set
        /// whose statistics let the client page onward.
        /// </summary>
        Response InSignal(Data.Documents.Signals.Signal signal)
        {
            CheckLicense();

            var combinedFilter = GetIntersectedSignalsFilter(signal);
            var events = QueryEvents(combinedFilter, out var stats);
            var render = DefaultedBoolQuery("render");

            if (DefaultedBoolQuery("clef"))
                return ToClef(events, render);

            var result = ToResultSet(events, stats, render);
            return Json(result, false);
        }

        /// <summary>
        /// Deletes every event matching the combined filter in the optional UTC range and reports
        /// how many were affected; IsAuthorized limits this to administrators.
        /// </summary>
        Response DeleteInSignal(Data.Documents.Signals.Signal signal)
        {
            var intersects = GetIntersectedSignalsFilter(signal);
            DateTime? fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc);
            DateTime? toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc);

            var affected = _events.Value.DeleteFilter(fromDateUtc, toDateUtc, intersects);

            return Json(new { Affected = affected }, false);
        }

        /// <summary>
        /// The intersectIds value is passed through as raw text; the filter is passed as null when
        /// absent, so that case differs from an empty filter string.
        /// </summary>
        string GetIntersectedSignalsFilter(Data.Documents.Signals.Signal signal)
        {
            var extraSignals = (string) Request.Query.intersectIds;
            var filter = Request.Query.filter.HasValue ? (string) Request.Query.filter : null;

            var combinedFilter = UserProvidedFilters.CombineAndRestrictFilter(DocumentSession, CurrentPrincipal, signal, extraSignals, filter);
            return combinedFilter;
        }

        /// <summary>
        /// Turns paging parameters into a store read; startAtId and afterId are converted from API
        /// document ids into storage keys, and shortCircuitAfter is read as an int and widened to
        /// long.
        /// </summary>
        StructuredEvent[] QueryEvents(string combinedFilter, out EventRetrievalStatistics stats)
        {
            var count = Request.Query.count.HasValue ? (int)Request.Query.count : DefaultCount;
            var startAtId = Request.Query.startAtId.HasValue ? EventAsDocument.ToEventKey((string)Request.Query.startAtId) : null;
            var afterId = Request.Query.afterId.HasValue ? EventAsDocument.ToEventKey((string)Request.Query.afterId) : null;
            DateTime? fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc);
            DateTime? toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc);
            var shortCircuitAfter = Request.Query.shortCircuitAfter.HasValue ? new long?((int)Request.Query.shortCircuitAfter) : null;

            return _events.Value.GetFilter(count, afterId, startAtId, fromDateUtc, toDateUtc, combinedFilter, shortCircuitAfter, out stats);
        }

        /// <summary>
        /// Maps why the scan stopped to a client status: stopping on the count limit or
        /// short-circuiting means more may follow, and reaching the end of the search range means
        /// none remain.
        /// </summary>
        ResultSetPart ToResultSet(StructuredEvent[] events, EventRetrievalStatistics stats, bool render)
        {
            var result = new ResultSetPart {Events = events.Select(e => ToEntity(e, render)).ToList()};

            var resultStatus = ResultSetStatus.Other;
            if (stats.EndCondition == EventRetrievalEndCondition.Count ||
                stats.EndCondition == EventRetrievalEndCondition.ShortCircuited)
            {
                resultStatus = ResultSetStatus.MoreResults;
            }
            else if (stats.EndCondition == EventRetrievalEndCondition.EndOfSearchRange)
            {
                resultStatus = ResultSetStatus.NoMoreResults;
            }

            // LastReadEventId and its timestamp are both derived from the last scanned storage
            // key, letting a client resume from it with afterId.
            result.Statistics = new StatisticsPart
            {
                Elapsed = stats.Elapsed,
                ScannedEventCount = stats.ScannedEvents,
                Status = resultStatus,
                LastReadEventId = stats.LastReadKey.HasValue ? EventAsDocument.ToEventDocumentId(stats.LastReadKey.Value) : null,
                LastReadEventTimestamp = stats.LastReadKey.HasValue ? StorageEvent.UnpackUtcTimestamp(stats.LastReadKey.Value).ToApiString() : null,
                UncachedSegmentsScanned = stats.UncachedSegmentsScanned
            };
            return result;
        }

        /// <summary>
        /// Unlike InSignal, the filter here is only the raw query parameter with no signal merging,
        /// and the JSON body is the bare event list without statistics.
        /// </summary>
        protected override Response GetMany()
        {
            CheckLicense();

            var combinedFilter = Request.Query.filter.HasValue ? (string) Request.Query.filter : null;
            var events = QueryEvents(combinedFilter, out var stats);
            var render = DefaultedBoolQuery("render");

            if (DefaultedBoolQuery("clef"))
                return ToClef(events, render);

            var result = ToResultSet(events, stats, DefaultedBoolQuery("render"));
            return Json(result.Events, false);
        }

        /// <summary>
        /// A single event is read by scanning from its key with a count of one and then checking
        /// the key matches exactly, because a scan starting at a missing key returns the next event
        /// instead.
        /// </summary>
        protected override Response GetSingle(string id)
        {
            CheckLicense();

            var eventId = EventAsDocument.ToEventKey(id);
            if (eventId == null)
                return BadRequest("An ID must be supplied");

            var render = DefaultedBoolQuery("render");

            StructuredEvent e;
            try
            {
                e = _events.Value.GetFilter(1, null, eventId, null, null, null, null, out _).SingleOrDefault();
            }
            catch (FlareException)
            {
                return NotFound();
            }

            if (e == null || e.Key != eventId.Value)
                return NotFound();

            // When a restricting filter exists, an event outside it is reported as not found,
            // which hides that it exists.
            var filter = RestrictIdQuery();
            if (filter != null && !filter.Includes(e))
                return NotFound();

            var download = DefaultedBoolQuery("download");

            var result = DefaultedBoolQuery("clef") ? ToClef(new[] { e }, render) : Json(ToEntity(e, render), download);
            // With download=true the JSON is sent as an attachment named after the event id, for
            // example "<id>.json".
            if (download)
                result.Headers.Add("Content-Disposition", "attachment; filename=" + id + ".json");

            return result;
        }

        /// <summary>
        /// Sizes the buffer at 64 characters per event and writes one formatted event per line, as
        /// the newline-delimited CLEF content type requires.
        /// </summary>
        Response ToClef(IList<StructuredEvent> structuredEvents, bool render)
        {
            var writer = new StringWriter(new System.Text.StringBuilder(structuredEvents.Count * 64));
            foreach (var e in structuredEvents)
            {
                SeqClefFormatter.FormatEvent(e, writer, render, false);
                writer.WriteLine();
            }

            return Response.AsText(writer.ToString(), "application/vnd.serilog.clef");
        }

        /// <summary>
        /// Throws rather than returning a response, so the calling route stops before any data is
        /// read.
        /// </summary>
        void CheckLicense()
        {
            if (!_licenseStatus.Value.IsValid)
                throw new BadRequestException("There is a problem with the Seq license.", HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Builds the API view of a stored event; the Self link keeps the download, render and clef
        /// options that GetSingle reads.
        /// </summary>
        EventEntity ToEntity(StructuredEvent e, bool render)
        {
            var id = EventAsDocument.ToEventDocumentId(e.Key);

            var properties = SerilogEventFormat.GetProperties(e).ToArray();
            var messageTemplate = SerilogEventFormat.GetMessageTemplate(e);

            var entity = new EventEntity
            {
                Id = id,
                Timestamp = SerilogEventFormat.GetTimestamp(e).ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffK"),
                MessageTemplateTokens = GetTokens(messageTemplate, properties, e.Renderings),
                Properties = GetProperties(properties),
                EventType = string.Format("${0:X8}", e.Hash).ToUpper(),
                Level = e.Level ?? "Information",
                Exception = e.Exception
            };
            entity.Links.Add("Self", Qualify(string.Concat("/", id, "{?download,render,clef}")));
            entity.Links.Add("Group", Qualify("/resources"));

            // The rendered message is produced only on request, since it renders the whole
            // template against the properties.
            if (render)
                entity.RenderedMessage = SerilogEventFormat.RenderMessage(messageTemplate, properties);

            return entity;
        }

        /// <summary>
        /// Splits the message template into parts a client can render; property parts carry a
        /// preformatted value only where the client cannot reproduce it from the raw property
        /// value.
        /// </summary>
        static List<MessageTemplateTokenPart> GetTokens(MessageTemplate messageTemplate, IEnumerable<LogEventProperty> properties, IReadOnlyDictionary<string, object> renderings)
        {
            var propertyDictionary = properties.ToDictionary(p => p.Name, p => p.Value);

            return messageTemplate.Tokens.Select(mtt =>
            {
                var ett = new MessageTemplateTokenPart();
                if (mtt is TextToken)
                {
                    ett.Text = mtt.ToString();
                }
                else if (mtt is PropertyToken pt)
                {
                    ett.PropertyName = pt.PropertyName;
                    var ptts = pt.ToString();

                    // RawText is set only when the token text is longer than "{Name}", as in
                    // "{Count:000}" or "{@User}", so plain tokens keep it null.
                    if (ptts.Length != pt.PropertyName.Length + 2)
                        ett.RawText = ptts;

                    // Renderings stored with the event are preferred: the first entry whose Format
                    // equals this token's format supplies the FormattedValue, and entries with
                    // missing or non-string fields are skipped.
                    if (pt.Format != null && renderings != null && renderings.TryGetValue(pt.PropertyName, out var r))
                    {
                        if (r is object[] os)
                        {
                            foreach (var o in os)
                            {
                                if (o is IReadOnlyDictionary<string, object> irod &&
                                    irod.TryGetValue("Format", out var f) &&
                                    f is string &&
                                    ((string) f)==pt.Format &&
                                    irod.TryGetValue("Rendering", out var rd) &&
                                    rd is string)
                                {
                                    ett.FormattedValue = (string) rd;
                                    break;
                                }
                            }
                        }
                    }

                    // Without a stored rendering, the token is rendered against the event's
                    // properties, and the text is kept only when the token has a format or renders
                    // as a number beyond ±9.007199254740992E15.
                    if (ett.FormattedValue == null)
                    {
                        var rs = new StringWriter();
                        pt.Render(propertyDictionary, rs);
                        var sts = rs.ToString();
                        if (pt.Format != null || (double.TryParse(sts, out var d) && (d > 9.007199254740992E15 || d < -9.007199254740992E15)))
                            ett.FormattedValue = sts;
                    }
                }
                return ett;
            }).ToList();
        }

        private static List<EventPropertyPart> GetProperties(IEnumerable<LogEventProperty> properties)
        {
            return properties.Select(p => new EventPropertyPart(p.Name, ToJson(p.Value))).ToList();
        }

        /// <summary>
        /// Object-valued properties are unwrapped to their underlying value so the serializer
        /// writes that value; all other property values pass through unchanged.
        /// </summary>
        private static object ToJson(LogEventPropertyValue value)
        {
            if (value is LogEventPropertyObjectValue eo)
                return eo.ObjectValue;

            return value;
        }

        /// <summary>
        /// Only DELETE requests are restricted, and they require an administrator; every other
        /// method on this module is allowed here.
        /// </summary>
        protected override bool IsAuthorized()
        {
            if (Request.Method == "DELETE")
                return CurrentPrincipal.IsAdministrator;

            return true;
        }

        /// <summary>
        /// Same exact-key lookup as GetSingle, but an unparseable id, a missing event or a storage
        /// exception all yield null instead of a response.
        /// </summary>
        public EventEntity TryGetEntity(string id, bool render)
        {
            var eventId = EventAsDocument.ToEventKey(id);
            if (eventId == null)
                return null;

            try
            {
                var e = _events.Value.GetFilter(1, null, eventId, null, null, null, null, out _).SingleOrDefault();
                if (e == null || e.Key != eventId.Value)
                    return null;

                return ToEntity(e, render);
            }
            catch (FlareException)
            {
                return null;
            }
        }

        /// <summary>
        /// Counts events per time slice over the requested range, defaulting to the last day up to
        /// now, by running a grouped SQL count through the store.
        /// </summary>
        Response Histogram(Data.Documents.Signals.Signal signal)
        {
            var now = DateTime.UtcNow;
            DateTime fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc) ?? now.AddDays(-1);
            DateTime toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc) ?? now;

            // The tick name is mapped to a SQL time interval; Weeks becomes seven days, and any
            // other value returns a bad request.
            var granularity = SeqNancyModule.RequireEnum<HistogramSliceDuration>((string) Request.Query.tick);
            string tick;
            switch (granularity)
            {
                case HistogramSliceDuration.Seconds: tick = "1s"; break;
                case HistogramSliceDuration.Minutes: tick = "1m"; break;
                case HistogramSliceDuration.Hours: tick = "1h"; break;
                case HistogramSliceDuration.Days: tick = "1d"; break;
                case HistogramSliceDuration.Weeks: tick = "7d"; break;
                default:
                    return BadRequest($"The {granularity} interval is not supported here; please use SQL queries instead.");
            }

            var sql = $"select count(*) from stream group by time({tick})";
            var signals = GetIntersectedSignalsFilter(signal);
            var result = _events.Value.Query(sql, CancellationToken.None, fromDateUtc, toDateUtc, signals);
            return Json(new HistogramPart
            {
                Points = result.Slices
                    .Select(slice => new HistogramSlice
                    {
                        SliceStartUtc = slice.SliceStartUtc,
                        Value = (long) (decimal) slice.Rowset[0][0]
                    })
                    .ToList()
            }, false);
        }

        /// <summary>
        /// Exports matching events as CSV, either streamed in this response or, with defer=true,
        /// queued so the client can fetch it later from the returned link.
        /// </summary>
        Response Tabulate(Data.Documents.Signals.Signal signal)
        {
            var deferred = (bool) Request.Query.defer;
            var now = DateTime.UtcNow;
            DateTime fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc) ?? now.AddDays(-1);
            DateTime toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc) ?? now;
            var combinedFilter = GetIntersectedSignalsFilter(signal);

            var signals = new[] { signal };
            var extraSignals = (string) Request.Query.intersectIds;
            // Extra signals are loaded by id and placed ahead of the main signal so their tagged
            // properties also become columns.
            if (!string.IsNullOrWhiteSpace(extraSignals))
                signals = extraSignals.Split(',').Select(i => DocumentSession.Load<Data.Documents.Signals.Signal>(i)).Concat(signals).ToArray();

            // Columns are the distinct tagged property names in ordinal order, so two requests
            // with the same signals produce the same column layout.
            var columns = signals.SelectMany(c => c.TaggedProperties).Select(p => p.PropertyName).Distinct().OrderBy(p => p).ToArray();

            // Property names are escaped before being placed inside the quoted indexer, and output
            // is capped at 1,000,000 rows.
            var sql = "select @Id, ToHexString(@EventType), ToIsoString(@Timestamp), @Level" +
                string.Concat(columns.Select(col => $", @Properties['{SqlLanguage.EscapeStringContent(col)}']")) +
                ", @Message, @Exception from stream limit 1000000";

            // The query runs when this function is invoked, using a data store resolved from the
            // supplied container context and the supplied cancellation token; the CSV itself is
            // written only when the response body is streamed.
            Response InvokeQuery(IComponentContext ctx, CancellationToken cancel)
            {
                var dataStore = ctx.Resolve<IDataStore>();
                var result = dataStore.Query(sql, cancel, fromDateUtc, toDateUtc, combinedFilter);
                return new Response
                {
                    ContentType = "text/csv",
                    Contents = s =>
                    {
                        var sw = new Stopwatch();
                        sw.Start();

                        var txt = new StreamWriter(s);

                        // The header row lists the fixed columns in the same order as the select
                        // list, so headers line up with each row's values.
                        Csv.WriteRow(txt, new[] { "EventId", "EventType", "Timestamp", "Level" }.Concat(columns).Concat(new[] { "Message", "Exception" }));
                        foreach (var row in result.Rowset)
                            Csv.WriteRow(txt, row);

                        // The writer is flushed before the stream so buffered text reaches the
                        // response before the elapsed time is logged.
                        txt.Flush();
                        s.Flush();
                        sw.Stop();
                        Log.Debug("Tabulation took {Elapsed} ms", sw.ElapsedMilliseconds);
                    },
                    Headers = {{"Content-Disposition", $"attachment; filename=export-{now.Ticks:x}.csv"}}
                };
            }

            if (!deferred)
            {
                return InvokeQuery(_componentContext.Value, CancellationToken.None);
            }

            // The queue keeps the query function and returns an id, and the Render link in the
            // response points at the "deferred" module for that id.
            var id = _deferred.Value.Add(InvokeQuery);
            var entity = new DeferredRequestEntity();
            entity.Links.Add("Render", QualifyIn("deferred", "/" + id));
            return Json(entity, false);
        }
    }
}
