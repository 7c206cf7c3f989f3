/*
 * Serves the stored events over HTTP under the "events" path. It lists, fetches, deletes,
 * histograms and exports events, each route narrowed by an optional signal. Most handlers first
 * build one filter string with GetCombinedFilter from the signal and the query string, then call
 * the lazily resolved DataStore. Events are returned as JSON entities built by ToEntity and
 * GetTokens, or as newline-delimited CLEF text. Tabulate either streams CSV at once or queues a
 * handler in the deferred queue and returns a link to it. The advertised link templates depend on
 * AcceptedApiVersion: versions below 5 use "intersectIds" and versions from 5 use "signal".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Flare;
using Flare.Events;
using Flare.Events.Semantics;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Events;
using Seq.Api.Model.Shared;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Filtering;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Security;
using Seq.Server.Features.Signals;
using Seq.Server.Storage;
using Seq.Server.Util;
using Seq.Server.Web.Api.Legacy;
using Flare.Queries;
using Flare.Queries.Deprecated;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.Server.Web.Api
{
    /// <summary>
    /// Every route handler reads its options from Request.Query, so these methods only work inside
    /// a request.
    /// </summary>
    class EventsModule : SignalContentModule
    {
        /// <summary>
        /// Each dependency is Lazy, so it is resolved on first use of Value and not when the module
        /// is built.
        /// </summary>
        readonly Lazy<DataStore> _events;
        readonly Lazy<LicenseStatusTracker> _licenseStatus;
        readonly Lazy<DeferredResponseQueue> _deferred;
        readonly Lazy<IComponentContext> _componentContext;

        /// <summary>
        /// Page size used by QueryEvents when the request has no "count" parameter.
        /// </summary>
        const int DefaultCount = 30;

        public EventsModule(
            Lazy<DataStore> events,
            Lazy<LicenseStatusTracker> licenseStatus,
            Lazy<DeferredResponseQueue> deferred,
            Lazy<IComponentContext> componentContext) : base("events")
        {
            _events = events;
            _licenseStatus = licenseStatus;
            _deferred = deferred;
            _componentContext = componentContext;

            // GET /signal without a signal passes null, so only the query-string signals and
            // filter narrow the results.
            Get["/signal"] = p => InSignal();
            Post["/signal"] = p => InSignal(ReadPostedSignal());
            Delete["/signal"] = p => DeleteInSignal(ReadPostedSignal());
            Post["/tabulate"] = p => Tabulate(ReadPostedSignal());
            // The {signalId} routes obtain the signal through LoadAndCheck and the POST routes
            // through ReadPostedSignal; both then share the same handlers.
            Get["/tabulate/{signalId}"] = p => Tabulate(LoadAndCheck(p.signalId));
            Get["/signal/{signalId}"] = p => InSignal(LoadAndCheck(p.signalId));
            Post["/histogram"] = p => Histogram(ReadPostedSignal());
            Get["/histogram/{signalId}"] = p => Histogram(LoadAndCheck(p.signalId));
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();

            // The base links are dropped and re-added with query templates that list the
            // parameters InSignal and GetSingle read.
            group.Links.Remove("Item");
            group.Links.Remove("Items");
            group.Links.Remove("Template");
            group.Links.Add("Item", Qualify("/{id}{?download,render,clef}"));
            group.Links.Add("Items", Qualify("{?signal,filter,count,startAtId,afterId,fromDateUtc,toDateUtc,shortCircuitAfter,render,clef}"));

            if (AcceptedApiVersion < 5)
            {
                // Before API version 5, other signals are passed as "intersectIds" and a stored
                // signal id as a path segment; GetCombinedFilter reads the matching parameter
                // name.
                group.Links.Add("InSignal", Qualify("/signal{/signalId}{?intersectIds,filter,count,startAtId,afterId,fromDateUtc,toDateUtc,shortCircuitAfter,render,clef}"));
                group.Links.Add("DeleteInSignal", Qualify("/signal{?intersectIds,filter,fromDateUtc,toDateUtc}"));
                group.Links.Add("Tabulate", Qualify("/tabulate{/signalId}{?intersectIds,filter,fromDateUtc,toDateUtc,defer}"));
                group.Links.Add("Stream", new Link(GetApplicationBaseUrl().ToString().Replace("http", "ws").TrimEnd('/') + "/" + ModulePath + "/stream{?filter,intersectIds}"));
            }
            else
            {
                group.Links.Add("InSignal", Qualify("/signal{?signal,filter,count,startAtId,afterId,fromDateUtc,toDateUtc,shortCircuitAfter,render,clef}"));
                group.Links.Add("DeleteInSignal", Qualify("/signal{?signal,filter,fromDateUtc,toDateUtc}"));
                group.Links.Add("Tabulate", Qualify("/tabulate{?signal,filter,fromDateUtc,toDateUtc,defer}"));
                group.Links.Add("Stream", new Link(GetApplicationBaseUrl().ToString().Replace("http", "ws").TrimEnd('/') + "/" + ModulePath + "/stream{?filter,signal}"));
            }

            // Only versions below 4 advertise Histogram, but the histogram routes in the
            // constructor are registered for every version.
            if (AcceptedApiVersion < 4)
                group.Links.Add("Histogram", Qualify("/histogram{/signalId}{?intersectIds,filter,fromDateUtc,toDateUtc,tick,tzoffset}"));

            group.Links.Add("Raw", Qualify("/raw{?clef}"));

            return group;
        }

        /// <summary>
        /// Called with no signal for GET /signal and for GetMany.
        /// </summary>
        Response InSignal(Signal signal = null, bool excludeStats = false)
        {
            // The license is checked before any query, so an invalid license ends the request with
            // a BadRequestException.
            CheckLicense();

            var combinedFilter = GetCombinedFilter(signal);

            EventRetrievalStatistics statistics;
            var structuredEvents = QueryEvents(combinedFilter, out statistics);

            var render = DefaultedBoolQuery("render");

            var renderAsClef = DefaultedBoolQuery("clef");
            // With clef=true the statistics are dropped and the events go out as CLEF text,
            // ignoring excludeStats.
            if (renderAsClef)
                return ToClef(structuredEvents, render);

            var results = ToResultSet(structuredEvents, statistics, render);
            // excludeStats returns a bare event list instead of the result set with its
            // statistics.
            return Json(excludeStats ? (object)results.Events : results);
        }

        /// <summary>
        /// Only administrators reach this handler, because IsAuthorized rejects every other
        /// principal for DELETE requests.
        /// </summary>
        Response DeleteInSignal(Signal signal)
        {
            var combinedFilter = GetCombinedFilter(signal);

            // Either bound may be absent and is then passed to DeleteFilter as null.
            DateTime? fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc);
            DateTime? toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc);

            // Only the date range and the combined filter go to DeleteFilter; count, startAtId and
            // afterId play no part here.
            var deletedEventCount = _events.Value.DeleteFilter(fromDateUtc, toDateUtc, combinedFilter);

            return Json(new DeleteResultPart {DeletedEventCount = deletedEventCount});
        }

        string GetCombinedFilter(Signal signal)
        {
            string intersectIds;
            // The parameter naming other signals follows the API version, matching the templates
            // in DescribeResourceGroup.
            if (AcceptedApiVersion >= 5)
                intersectIds = Request.Query.signal;
            else
                intersectIds = Request.Query.intersectIds;

            // A missing "filter" parameter becomes null instead of an empty string.
            var filter = Request.Query.filter.HasValue
                             ? (string) Request.Query.filter
                             : null;

            // The posted signal, the other signal ids, the free-text filter and the current
            // principal are merged into the one filter string that all the queries take.
            var combinedFilter = UserProvidedFilters.CombineAndRestrictFilter(
                DocumentSession,
                CurrentPrincipal,
                signal,
                intersectIds,
                filter);
            return combinedFilter;
        }

        Flare.Events.StructuredEvent[] QueryEvents(string combinedFilter, out Flare.Queries.Deprecated.EventRetrievalStatistics stats)
        {
            // With no "count" parameter the page holds DefaultCount (30) events.
            int count;
            if (!Request.Query.count.HasValue)
                count = DefaultCount;
            else
                count = Request.Query.count;

            Guid? startAtId;
            if (!Request.Query.startAtId.HasValue)
                startAtId = null;
            else
                startAtId = EventAsDocument.ToEventKey((string)Request.Query.startAtId);

            Guid? afterId;
            if (!Request.Query.afterId.HasValue)
                afterId = null;
            else
                afterId = EventAsDocument.ToEventKey((string)Request.Query.afterId);

            DateTime? fromDateUtc, toDateUtc;
            fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc);
            toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc);
            long? shortCircuitAfter;
            // The query value is cast to int and then widened into the long? parameter.
            if (Request.Query.shortCircuitAfter.HasValue)
                shortCircuitAfter = (int)Request.Query.shortCircuitAfter;
            else
                shortCircuitAfter = null;

            // GetFilter takes afterId before startAtId, the reverse of the order in which they are
            // read above.
            return _events.Value.GetFilter(count, afterId, startAtId, fromDateUtc, toDateUtc, combinedFilter, shortCircuitAfter, out stats);
        }

        ResultSetPart ToResultSet(StructuredEvent[] events, Flare.Queries.Deprecated.EventRetrievalStatistics stats, bool render)
        {
            var results = new ResultSetPart
            {
                Events = events.Select(e => ToEntity(e, render)).ToList()
            };

            // The end condition maps to a status: EndOfStreamReached or AbortReceived gives
            // Finished, LimitReached gives MoreResultsAvailable, and any other condition gives
            // TimedOut.
            results.Statistics = new StatisticsPart
            {
                Elapsed = stats.Elapsed,
                ScannedEventCount = stats.ScannedEvents,
                Status =
                    stats.EndCondition == Flare.Queries.Deprecated.EventRetrievalEndCondition.EndOfStreamReached ||
                    stats.EndCondition == Flare.Queries.Deprecated.EventRetrievalEndCondition.AbortReceived
                        ? ResultSetStatus.Finished
                        : (stats.EndCondition == Flare.Queries.Deprecated.EventRetrievalEndCondition.LimitReached
                            ? ResultSetStatus.MoreResultsAvailable
                            : ResultSetStatus.TimedOut),
                LastReadEventId = stats.LastReadKey != null ? EventAsDocument.ToEventDocumentId(stats.LastReadKey.Value) : null,
                LastReadEventTimestamp = stats.LastReadKey != null ? Flare.Storage.StorageEvent.UnpackUtcTimestamp(stats.LastReadKey.Value).ToApiString() : null,
                UncachedSegmentsScanned = stats.UncachedSegmentsScanned
            };

            return results;
        }

        protected override Response GetMany()
        {
            // The plain collection route returns events without statistics.
            return InSignal(excludeStats:true);
        }

        protected override Response GetSingle(string id)
        {
            CheckLicense();

            var eventId = EventAsDocument.ToEventKey(id);

            // An id that ToEventKey cannot convert gives a 400 response rather than a 404.
            if (eventId == null)
                return BadRequest("An ID must be supplied");

            var render = DefaultedBoolQuery("render");

            Flare.Events.StructuredEvent structuredEvent;
            IStructuredEventFilter idQuery;
            bool download;
            Response response;
            try
            {
                Flare.Queries.Deprecated.EventRetrievalStatistics stats;
                // The lookup asks for one event starting at the requested key; if that key is
                // absent, the store may return the next event instead.
                structuredEvent = _events.Value.GetFilter(1, null, eventId, null, null, null, null, out stats).SingleOrDefault();
            }
            catch (FlareException)
            {
                return NotFound();
            }

            // Comparing keys turns a neighbouring event that was returned in place of the
            // requested one into a 404.
            if (structuredEvent == null || structuredEvent.Key != eventId)
                return NotFound();

            idQuery = RestrictIdQuery();
            // An event that RestrictIdQuery's filter excludes also gives 404, so to the caller it
            // looks the same as a missing event.
            if (idQuery != null && !idQuery.Includes(structuredEvent))
                return NotFound();

            download = DefaultedBoolQuery("download");

            // clef=true takes precedence over JSON; download is still honoured below.
            response = DefaultedBoolQuery("clef") ? 
                ToClef(new[] { structuredEvent }, render) :
                Json(ToEntity(structuredEvent, render), download);

            if (download)
                response.Headers.Add("Content-Disposition", "attachment; filename=" + id + ".json");

            return response;
        }

        Response ToClef(IList<Flare.Events.StructuredEvent> structuredEvents, bool render)
        {
            // The buffer is presized at 64 characters per event, so that a small export rarely has
            // to grow it.
            var payload = new StringWriter(new System.Text.StringBuilder(structuredEvents.Count * 64));
            foreach (var structuredEvent in structuredEvents)
            {
                SeqClefFormatter.FormatEvent(structuredEvent, payload, render, false);
                // Each event is followed by a line break, so the body holds one JSON object per
                // line.
                payload.WriteLine();
            }

            return Response.AsText(payload.ToString(), "application/vnd.serilog.clef");
        }

        /// <summary>
        /// The license is read from the tracker on every call, so a change in license status takes
        /// effect on the next request.
        /// </summary>
        void CheckLicense()
        {
            if (!_licenseStatus.Value.IsValid)
                throw new BadRequestException("There is a problem with the Seq license.");
        }

        EventEntity ToEntity(Flare.Events.StructuredEvent e, bool render)
        {
            var eventId = EventAsDocument.ToEventDocumentId(e.Key);
            var properties = SerilogEventFormat.GetProperties(e).ToArray();
            var messageTemplate = SerilogEventFormat.GetMessageTemplate(e);

            var entity = new EventEntity
            {
                Id = eventId,
                Timestamp = SerilogEventFormat.GetTimestamp(e).ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffK"),
                MessageTemplateTokens = GetTokens(messageTemplate, properties, e.Renderings),
                Properties = GetProperties(properties),
                EventType = string.Format("${0:X8}", e.Hash).ToUpper(),
                Level = e.Level ?? "Information"
            };

            entity.Exception = e.Exception;

            entity.Links.Add("Self", Qualify("/" + eventId + "{?download,render,clef}"));
            entity.Links.Add("Group", Qualify("/resources"));

            // The rendered message text is only built when the caller asks for render=true.
            if (render)
                entity.RenderedMessage = SerilogEventFormat.RenderMessage(messageTemplate, properties);
            return entity;
        }

        static List<MessageTemplateTokenPart> GetTokens(
            MessageTemplate messageTemplate,
            IEnumerable<LogEventProperty> properties,
            IReadOnlyDictionary<string, object> renderings)
        {
            // ToDictionary throws ArgumentException if two properties share a name.
            var propertyDictionary = properties.ToDictionary(p => p.Name, p => p.Value);

            // Select is lazy; the tokens are built only when ToList runs at the end of the method.
            var tokens = messageTemplate.Tokens.Select(mtt =>
            {
                var mttp = new MessageTemplateTokenPart();
                if (mtt is TextToken)
                {
                    mttp.Text = mtt.ToString();
                }
                else
                {
                    var ptoken = mtt as PropertyToken;
                    if (ptoken != null)
                    {
                        mttp.PropertyName = ptoken.PropertyName;
                        var rawText = ptoken.ToString();
                        // RawText is only kept when the token carries more than "{Name}". For
                        // example, "{Count}" has length 7, which is 5+2, so it is skipped, while
                        // "{Count:000}" has length 11 and is kept.
                        if (rawText.Length != ptoken.PropertyName.Length+2)
                            mttp.RawText = rawText;

                        object renderingForProperty;
                        // Stored renderings are only consulted for tokens with a format. They must
                        // be an array of dictionaries, and the first entry whose "Format" string
                        // equals the token's format supplies its "Rendering" string.
                        if (ptoken.Format != null &&
                            renderings != null &&
                            renderings.TryGetValue(ptoken.PropertyName, out renderingForProperty))
                        {
                            var arr = renderingForProperty as object[];
                            if (arr != null)
                            {
                                foreach (var rendering0 in arr)
                                {
                                    var rendering = rendering0 as IReadOnlyDictionary<string, object>;
                                    object forThisFormat;
                                    object value;
                                    if (rendering != null &&
                                        rendering.TryGetValue("Format", out forThisFormat) &&
                                        forThisFormat is string && (string) forThisFormat == ptoken.Format &&
                                        rendering.TryGetValue("Rendering", out value) &&
                                        value is string)
                                    {
                                        mttp.FormattedValue = (string) value;
                                        break;
                                    }
                                }
                            }
                        }

                        // With no stored rendering, the value is rendered from the event's
                        // properties.
                        if (mttp.FormattedValue == null)
                        {
                            var rendered = new StringWriter();
                            ptoken.Render(propertyDictionary, rendered, null);
                            var val = rendered.ToString();
                            double dval;
                            // The rendered text is kept when the token has a format, or when it
                            // parses to a number beyond ±2^53 that a double cannot hold exactly.
                            // For example, "12345678901234567890" is kept as text.
                            if (ptoken.Format != null
                                ||
                                (double.TryParse(val, out dval) && (dval > 9007199254740992.0 || dval < -9007199254740992.0)))
                                mttp.FormattedValue = val;
                        }
                    }
                }

                return mttp;
            });

            return tokens.ToList();
        }

        /// <summary>
        /// Property order is kept, and each value is converted by ToJson.
        /// </summary>
        static List<EventPropertyPart> GetProperties(IEnumerable<LogEventProperty> properties)
        {
            return
                properties.Select(p => new EventPropertyPart(p.Name, ToJson(p.Value)))
                    .ToList();
        }

        static object ToJson(LogEventPropertyValue value)
        {
            var fastValue = value as LogEventPropertyObjectValue;
            if (fastValue != null)
                return fastValue.ObjectValue; // jsonNet avoid a roundtrip to and from a string
            return value; // just going to be serialized by jsonnet
        }

        protected override bool IsAuthorized()
        {
            // Reads are open to every principal; only DELETE requests require an administrator.
            if (Request.Method != "DELETE")
                return true;

            return CurrentPrincipal.IsAdministrator;
        }

        /// <summary>
        /// Performs the same key lookup as GetSingle but reports failure as null: for an
        /// unconvertible id, a neighbouring key or a FlareException.
        /// </summary>
        public EventEntity TryGetEntity(string id, bool render)
        {
            var kid = EventAsDocument.ToEventKey(id);
            if (kid == null)
                return null;

            Flare.Queries.Deprecated.EventRetrievalStatistics stats;
            Flare.Events.StructuredEvent structuredEvent;
            try
            {
                structuredEvent = _events.Value.GetFilter(1, null, kid, null, null, null, null, out stats).SingleOrDefault();

                if (structuredEvent == null || structuredEvent.Key != kid)
                    return null;

                return ToEntity(structuredEvent, render);
            }
            catch (FlareException)
            {
                return null;
            }
        }

        Response Histogram(Signal signal)
        {
            // Without bounds, the histogram covers the 24 hours up to now.
            var now = DateTime.UtcNow;

            DateTime fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc) ?? now.AddDays(-1);
            DateTime toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc) ?? now;

            // The "tick" parameter must name a HistogramSliceDuration value; RequireEnum handles a
            // missing or unknown name.
            var sliceDuration = RequireEnum<HistogramSliceDuration>((string)Request.Query.tick);

            string sliceWidth;
            switch (sliceDuration)
            {
                case HistogramSliceDuration.Second:
                    sliceWidth = "1s";
                    break;
                case HistogramSliceDuration.Minute:
                    sliceWidth = "1m";
                    break;
                case HistogramSliceDuration.Hour:
                    sliceWidth = "1h";
                    break;
                case HistogramSliceDuration.Day:
                    sliceWidth = "1d";
                    break;
                case HistogramSliceDuration.Week:
                    sliceWidth = "7d";
                    break;
                // Any slice duration without a width above is rejected with 400.
                default:
                    return BadRequest($"The {sliceDuration} interval is not supported here; please use SQL queries instead.");
            }

            // Each time slice yields one row holding the event count.
            var query = $"select count(*) from stream group by time({sliceWidth})";

            var combinedFilter = GetCombinedFilter(signal);
            var result = _events.Value.Query(query, System.Threading.CancellationToken.None, fromDateUtc, toDateUtc, combinedFilter);
            return Json(new HistogramPart()
            {
                Points = result.Slices.Select(slice => new HistogramSlice()
                {
                    SliceStartUtc = slice.SliceStartUtc,
                    Value = (long)(decimal)slice.Rowset[0][0]
                }).ToList()
            });
        }

        Response Tabulate(Signal signal)
        {
            // "defer" is cast to bool; when it is true the export is queued instead of being
            // produced in this request.
            var render = !(bool)Request.Query.defer;

            var now = DateTime.UtcNow;

            // As in Histogram, missing bounds default to the last 24 hours.
            DateTime fromDateUtc = OptionalDateTimeQuery(Request.Query.fromDateUtc) ?? now.AddDays(-1);
            DateTime toDateUtc = OptionalDateTimeQuery(Request.Query.toDateUtc) ?? now;

            var combinedFilter = GetCombinedFilter(signal);

            // Unlike GetCombinedFilter, this reads "signal" first and falls back to "intersectIds"
            // whatever the API version.
            string intersectIds = Request.Query.signal;
            if (intersectIds == null)
                intersectIds = Request.Query.intersectIds;
            var signalIds = intersectIds;

            var signalsToQuery = new[] { signal };
            // Each signal named in the expression, except the posted signal itself, is loaded from
            // the session and placed ahead of it, so its tagged properties become columns too.
            if (!string.IsNullOrWhiteSpace(signalIds))
                signalsToQuery =
                    SignalExpressionParser.ParseExpression(signalIds)
                                          .ReferencedSignalIds
                                          .Where(i => i != signal.Id)
                                          .Select(i => DocumentSession.Load<Signal>(i))
                                          .Concat(signalsToQuery)
                                          .ToArray();

            // Tagged property names from all these signals are de-duplicated and sorted, which
            // fixes the CSV column order.
            var columns = signalsToQuery
                .SelectMany(c => c.TaggedProperties)
                .Select(p => p.PropertyName)
                .Distinct()
                .OrderBy(p => p)
                .ToArray();

            // Each property name is escaped before it goes inside the quoted index, and the result
            // is capped at 1,000,000 rows.
            var query = "select @Id, ToHexString(@EventType), ToIsoString(@Timestamp), @Level" +
                        string.Concat(columns.Select(col => $", @Properties['{Flare.Queries.SqlLanguage.EscapeStringContent(col)}']")) +
                        ", @Message, @Exception from stream limit 1000000";

            // The query runs as soon as Handler is called; only the CSV writing waits until the
            // response body is written.
            Response Handler(IComponentContext ctx, System.Threading.CancellationToken cancel)
            {
                // The store is resolved from the context passed in, so a deferred run uses the
                // context the queue supplies.
                var dataStore = ctx.Resolve<IDataStore>();
                var result = dataStore.Query(query, cancel, fromDateUtc, toDateUtc, combinedFilter);

                var response = new Response
                {
                    ContentType = "text/csv",
                    Contents = s =>
                    {
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();

                        var streamWriter = new StreamWriter(s);

                        // The header order matches the select list: the four fixed fields, the
                        // tagged columns, then message and exception.
                        Csv.WriteRow(streamWriter, new[] { "EventId", "EventType", "Timestamp", "Level" }.Concat(columns).Concat(new[] { "Message", "Exception" }));
                        foreach (var row in result.Rowset)
                        {
                            Csv.WriteRow(streamWriter, row);
                        }

                        // Both writers are flushed so that buffered text reaches the response
                        // before the delegate returns.
                        streamWriter.Flush();
                        s.Flush();

                        sw.Stop();
                        Serilog.Log.Debug("Tabulation took {Elapsed} ms", sw.ElapsedMilliseconds);
                    },
                    Headers =
                        {
                            {"Content-Disposition", $"attachment; filename=export-{now.Ticks:x}.csv"}
                        }
                };

                return response;
            }

            // The export is produced in this request with the module's own context and no
            // cancellation.
            if (render)
                return Handler(_componentContext.Value, System.Threading.CancellationToken.None);

            // The queue returns a token, and the returned entity links to it under the "deferred"
            // path so the client can fetch the CSV later.
            var token = _deferred.Value.Add(Handler);
            var deferredEntity = new DeferredRequestEntity();
            deferredEntity.Links.Add("Render", QualifyIn("deferred", "/" + token));
            return Json(deferredEntity);
        }
    }
}
