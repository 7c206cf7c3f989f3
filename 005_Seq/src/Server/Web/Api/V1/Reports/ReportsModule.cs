/*
 * Exposes an HTTP module under "reports" that runs an event query and returns the matching events
 * as JSON or CSV. A query arrives in the request body, as a stored query loaded by id, or as
 * parameters prepared by an earlier call. Each path builds parameters in GetRenderParams from the
 * query string. RenderFromParams then combines the optional view with the query into a filter,
 * asks the renderer for rows and picks the output format. Prepared parameters sit in a static list
 * shared by every module instance and guarded by one lock, so a prepare call and a later render
 * call can reach the same entry.
 */
#pragma warning disable 612

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nancy;
using Draritro;
using Seq.Api.Model;
using Seq.Server.Data.Documents.V1.Queries;
using Seq.Server.Data.Documents.V1.Shared;
using Seq.Server.Data.Documents.V1.Views;
using Seq.Server.Features.Reports;
using Seq.Server.Util;
using Seq.Server.Web.Api.V1.Queries;
using Seq.Server.Web.Api.V1.Reports.Entities;
using Seq.Server.Web.Api.V1.Shared;

namespace Seq.Server.Web.Api.V1.Reports
{
    [Obsolete("Use Signals")]
    public class ReportsModule : ResourceModule
    {
        static readonly object _sync = new object();
        /// <summary>
        /// Oldest entries first, and capped at MaxPreparedReports; entries leave only when
        /// PrepareReport trims them from the front.
        /// </summary>
        static List<RenderParameters> _preparedReports = new List<RenderParameters>();

        readonly Lazy<IReportRenderer> _renderer;
        readonly Lazy<IDocumentSession> _keyValueStore;
        const int MaxPreparedReports = 100;

        public ReportsModule(Lazy<IReportRenderer> renderer, Lazy<IDocumentSession> keyValueStore)
            : base("reports")
        {
            _renderer = renderer;
            _keyValueStore = keyValueStore;

            Post["/render"] = p => RenderReport(QueriesModule.MapToNewDocument(this.ReadBody<Queries.Entities.QueryEntity>()));
            Get["/render/{queryId}"] = p => RenderReport(keyValueStore.Value.Load<Data.Documents.V1.Queries.Query>(p.queryId));
            Post["/prepare"] = p => PrepareReport(QueriesModule.MapToNewDocument(this.ReadBody<Queries.Entities.QueryEntity>()));
            Get["/render/prepared/{preparedId}"] = p => RenderPreparedReport(p.preparedId);
            Get["/render/{queryId}"] = p => RenderReport(keyValueStore.Value.Load<Data.Documents.V1.Queries.Query>(p.queryId));
        }

        /// <summary>
        /// Replaces the generic item links with the four report entry points; the query-string
        /// templates name the parameters GetRenderParams reads.
        /// </summary>
        protected override ResourceGroup DescribeResourceGroup()
        {
            var result = base.DescribeResourceGroup();
            result.Links.Add("RenderQuery", Qualify("/render{?format,viewId,count,fromDateUtc,toDateUtc,shortCircuitAfter}"));
            result.Links.Add("PrepareQuery", Qualify("/prepare{?format,viewId,count,fromDateUtc,toDateUtc,shortCircuitAfter}"));
            result.Links.Add("RenderSavedQuery", Qualify("/render/{queryId}{?format,viewId,count,fromDateUtc,toDateUtc,shortCircuitAfter}"));
            result.Links.Add("RenderPreparedQuery", Qualify("/render/prepared/{preparedId}"));

            result.Links.Remove("Item");
            result.Links.Remove("Items");
            result.Links.Remove("Template");
            return result;
        }

        Response PrepareReport(Data.Documents.V1.Queries.Query query)
        {
            var renderParams = GetRenderParams(query);
            string preparedId;
            lock (_sync)
            {
                // Trims before adding so the list never exceeds the cap: with 100 entries, remove
                // is 1, GetRange(1, 99) keeps the newest 99, and the Add brings it back to 100.
                if (_preparedReports.Count >= MaxPreparedReports)
                {
                    var remove = _preparedReports.Count - MaxPreparedReports + 1;
                    _preparedReports = _preparedReports.GetRange(remove, MaxPreparedReports - 1);
                }

                _preparedReports.Add(renderParams);
            }
            
            // The id is the prefix plus 32 hex digits without hyphens ("N" format), which
            // RenderPreparedReport strips and parses back into a Guid.
            preparedId = "prepared-" + renderParams.Id.ToString("N");
            var entity = new PreparedReportEntity
            {
                Id = preparedId
            };
            entity.Links.Add("Render", Qualify("/render/prepared/{preparedId}", new { preparedId = preparedId }));
            return Json(entity);
        }

        Response RenderPreparedReport(string preparedId)
        {
            // A string whose remainder is not a Guid makes Guid.Parse throw rather than reach the
            // NotFound branch.
            var id = Guid.Parse(preparedId.Replace("prepared-", ""));
            RenderParameters rp;
            lock (_sync)
            {
                // Only the lookup runs under the lock; rp is a local reference, so rendering
                // outside the lock still works if a later prepare trims this entry away.
                rp = _preparedReports.FirstOrDefault(p => p.Id == id);
                if (rp == null)
                {
                    return NotFound();
                }
            }

            return RenderFromParams(rp);
        }

        Response RenderReport(Data.Documents.V1.Queries.Query query)
        {
            var renderParams = GetRenderParams(query);
            return RenderFromParams(renderParams);
        }

        RenderParameters GetRenderParams(Data.Documents.V1.Queries.Query query)
        {
            // Defaults to "json"; RenderFromParams treats any other value as a request for CSV.
            string format = (Request.Query.format.HasValue ? (string)Request.Query.format : "json");
            int? count = (Request.Query.count.HasValue ? (int)Request.Query.count : (int?)null);
            // A date without an offset is taken as UTC, and one with an offset is converted, so
            // "10:00+02:00" becomes 08:00 UTC; parsing uses the current culture.
            DateTime? fromDateUtc = (Request.Query.fromDateUtc.HasValue
                ? DateTime.Parse((string)Request.Query.fromDateUtc, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                : (DateTime?)null);
            DateTime? toDateUtc = (Request.Query.toDateUtc.HasValue
                ? DateTime.Parse((string)Request.Query.toDateUtc, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                : (DateTime?)null);
            long? shortCircuitAfter = (Request.Query.shortCircuitAfter.HasValue ? (long)(int)Request.Query.shortCircuitAfter : (long?)null);

            // May be null; a null or blank id means no view filter is applied.
            var viewId = (string)Request.Query.viewId;
            return new RenderParameters(query, viewId, count, fromDateUtc, toDateUtc, shortCircuitAfter, format);
        }

        Response RenderFromParams(RenderParameters renderParameters)
        {
            View view = null;
            if (!string.IsNullOrWhiteSpace(renderParameters.ViewId))
            {
                view = _keyValueStore.Value.Load<View>(renderParameters.ViewId);
            }

            var filter = EventFilters.Combine(view, renderParameters.Query, null);

            // This is a deferred LINQ query, so the renderer and the formatter each enumerate it
            // separately.
            var propertyColumns = renderParameters.Query.PropertiesOfInterest.Select(m => new ReportProperty(m.EventTypeHash, m.PropertyName));
            
            var rendered = _renderer.Value.Render(
                filter,
                propertyColumns,
                renderParameters.Count,
                renderParameters.FromDateUtc,
                renderParameters.ToDateUtc,
                renderParameters.ShortCircuitAfter);

            // Case-insensitive, so "JSON" still gives JSON output.
            if (string.Compare(renderParameters.Format, "json", StringComparison.OrdinalIgnoreCase) != 0)
            {
                return FormatCsvReport(propertyColumns, rendered);
            }

            return FormatJsonReport(propertyColumns, rendered);
        }

        Response FormatCsvReport(IEnumerable<ReportProperty> propertyColumns, IEnumerable<ReportRow> rendered)
        {
            // Column names are de-duplicated because the same property name can come from several
            // event types, and values are looked up by name alone.
            var header = propertyColumns.Select(c => c.PropertyName).Distinct().ToArray();
            return new Response
            {
                ContentType = "text/csv",
                Headers =
                {
                    {"Content-Disposition", "attachment; filename=export.csv"}
                },
                Contents = s =>
                {
                    // Runs when Nancy writes the response body, so the rows are written to the
                    // stream at that point.
                    var w = new StreamWriter(s);

                    Csv.WriteRow(w, new[] { "EventId", "EventType", "Timestamp", "Timezone", "Message" }.Concat(header));
                    foreach (var row in rendered)
                    {
                        // Event type becomes eight hex digits; the timestamp is the offset's own
                        // clock time, with the offset in hours in the next column, so +05:30
                        // writes 5.5.
                        Csv.WriteRow(w, new object[] { row.EventId, row.EventType.ToString("X8"), row.Timestamp.DateTime.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffff"), row.Timestamp.Offset.TotalHours, row.RenderedMessage }
                            .Concat(header.Select(c =>
                            {
                                object v;
                                // When the row lacks this property, v stays null and the cell is
                                // written from a null value.
                                row.Values.TryGetValue(c, out v);
                                return v;
                            })));
                    }

                    // Flushes the writer's buffer into the stream before flushing the stream
                    // itself, so buffered text reaches the response.
                    w.Flush();
                    s.Flush();
                }
            };
        }

        Response FormatJsonReport(IEnumerable<ReportProperty> propertyColumns, IEnumerable<ReportRow> rendered)
        {
            // Uses the same de-duplicated column names as the CSV header; each row's Values are
            // copied into a new dictionary.
            var part = new ReportResultPart
            {
                Columns = propertyColumns.Select(c => c.PropertyName).Distinct().ToList(),
                Rows = rendered.Select(r => new ReportRowPart
                {
                    EventId = r.EventId,
                    EventType = r.EventType,
                    Timestamp = r.Timestamp,
                    RenderedMessage = r.RenderedMessage,
                    Values = r.Values.ToDictionary(c => c.Key, c => c.Value)
                }).ToList()
            };

            return Json(part);
        }

        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
#pragma warning restore 612
