/*
 * Serves event reports over HTTP, built either from a query posted in the request body or from a
 * saved query loaded by id. Query-string options are collected into a RenderParameters value, and
 * the renderer produces the rows for it. The rows are returned as JSON, or as a CSV download when
 * another format is asked for. A report can also be prepared first: its parameters go into a
 * bounded, process-wide list, and a later GET renders them by the returned id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nancy;
using Draritro;
using Seq.Api.Model;
using Seq.Api.Model.Queries;
using Seq.Api.Model.Reports;
using Seq.Server.Data.Documents;
using Seq.Server.Data.Documents.Queries;
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Data.Documents.Views;
using Seq.Server.Features.Reports;
using Seq.Server.Util;
using Seq.Server.Web.Api.Queries;

// ReSharper disable DynamicRetrieveAttributeWrongTarget

namespace Seq.Server.Web.Api.Reports
{
    public class ReportsModule : ResourceModule
    {
        const int MaxPreparedReports = 100;
        /// <summary>
        /// The lock and the prepared-report list are static, so every instance of the module shares
        /// one list; all reads and writes of the list happen under this lock.
        /// </summary>
        static readonly object _sync = new object();
        static List<RenderParameters> _preparedReports = new List<RenderParameters>();

        readonly Lazy<IReportRenderer> _renderer;
        readonly Lazy<IDocumentSession> _keyValueStore;

        public ReportsModule(Lazy<IReportRenderer> renderer, Lazy<IDocumentSession> keyValueStore, Lazy<IQueryEntityMapper> queries)
            : base("reports")
        {
            _renderer = renderer;
            _keyValueStore = keyValueStore;

            // A posted query is mapped to a new Query document and is not loaded from the store;
            // the GET route below renders a saved query by its id instead.
            Post["/render"] = p => RenderReport(queries.Value.MapToNewDocument(ReadBody<QueryEntity>()));
            Get["/render/{queryId}"] = p => RenderReport(keyValueStore.Value.Load<Query>(p.queryId));

            // Only the render parameters are kept here; rows are produced when the prepared id is
            // requested.
            Post["/prepare"] = p => PrepareReport(queries.Value.MapToNewDocument(ReadBody<QueryEntity>()));
            Get["/render/prepared/{preparedId}"] = p => RenderPreparedReport(p.preparedId);

            Get["/render/{queryId}"] = p => RenderReport(keyValueStore.Value.Load<Query>(p.queryId));
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var resource = base.DescribeResourceGroup();
            // The optional query-string names in these templates are the ones GetRenderParams
            // reads.
            resource.Links.Add("RenderQuery", Qualify("/render{?format,viewId,count,fromDateUtc,toDateUtc,shortCircuitAfter}"));
            resource.Links.Add("PrepareQuery", Qualify("/prepare{?format,viewId,count,fromDateUtc,toDateUtc,shortCircuitAfter}"));
            resource.Links.Add("RenderSavedQuery", Qualify("/render/{queryId}{?format,viewId,count,fromDateUtc,toDateUtc,shortCircuitAfter}"));
            resource.Links.Add("RenderPreparedQuery", Qualify("/render/prepared/{preparedId}"));
            resource.Links.Remove("Item");
            resource.Links.Remove("Items");
            resource.Links.Remove("Template");
            return resource;
        }

        Response PrepareReport(Query query)
        {
            var renderParams = GetRenderParams(query);

            lock (_sync)
            {
                // Keeps at most 100 entries by dropping the oldest ones. For example, with 100
                // stored, excess is 1, so entries 1 to 99 are kept and the Add below brings the
                // count back to 100.
                if (_preparedReports.Count >= MaxPreparedReports)
                {
                    var excess = _preparedReports.Count - MaxPreparedReports + 1;
                    _preparedReports = _preparedReports.GetRange(excess, 99);
                }

                _preparedReports.Add(renderParams);
            }

            // The Guid's "N" format has no hyphens; RenderPreparedReport strips the "prepared-"
            // prefix and parses the rest.
            var resourceId = "prepared-" + renderParams.Id.ToString("N");
            var entity = new PreparedReportEntity { Id = resourceId };
            entity.Links.Add("Render", Qualify("/render/prepared/{preparedId}", new { preparedId = resourceId }));

            return Json(entity);
        }

        Response RenderPreparedReport(string preparedId)
        {
            var id = Guid.Parse(preparedId.Replace("prepared-", ""));
            RenderParameters renderParams;

            lock (_sync)
            {
                // An id whose entry was trimmed out by later prepares gives NotFound.
                renderParams = _preparedReports.FirstOrDefault(p => p.Id == id);
                if (renderParams == null) return NotFound();
            }

            return RenderFromParams(renderParams);
        }

        Response RenderReport(Query query)
        {
            var renderParams = GetRenderParams(query);
            return RenderFromParams(renderParams);
        }

        RenderParameters GetRenderParams(Query query)
        {
            // Any format value other than "json", compared case-insensitively, produces CSV in
            // RenderFromParams.
            var format = Request.Query["format"].HasValue ? (string)Request.Query["format"] : "json";
            var count = Request.Query["count"].HasValue ? (int?)(int)Request.Query["count"] : null;
            // A date with no offset is read as UTC, and one with an offset is converted to UTC.
            var fromDateUtc = Request.Query["fromDateUtc"].HasValue ? (DateTime?)DateTime.Parse((string)Request.Query["fromDateUtc"], null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : null;
            var toDateUtc = Request.Query["toDateUtc"].HasValue ? (DateTime?)DateTime.Parse((string)Request.Query["toDateUtc"], null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : null;
            // The value is read as an int and then widened to long.
            var shortCircuitAfter = Request.Query["shortCircuitAfter"].HasValue ? (long?)(int)Request.Query["shortCircuitAfter"] : null;
            // viewId may be null; RenderFromParams loads a view only when it is non-blank.
            var viewId = (string)Request.Query["viewId"];

            var renderParams = new RenderParameters(query, viewId, count, fromDateUtc, toDateUtc, shortCircuitAfter, format);
            return renderParams;
        }

        Response RenderFromParams(RenderParameters renderParameters)
        {
            View view = null;
            if (!string.IsNullOrWhiteSpace(renderParameters.ViewId))
            {
                view = _keyValueStore.Value.Load<View>(renderParameters.ViewId);
            }

            // The view's filter, if any, is combined with the query's filter.
            var filter = EventFilters.Combine(view, renderParameters.Query, null);

            // This is a lazy projection, so it is enumerated again by the renderer and by each
            // formatter.
            var propertyColumns = renderParameters.Query.PropertiesOfInterest.Select(m => new ReportProperty(m.EventTypeHash, m.PropertyName));
            var rendered = _renderer.Value.Render(filter, propertyColumns, renderParameters.Count, renderParameters.FromDateUtc, renderParameters.ToDateUtc, renderParameters.ShortCircuitAfter);

            if (string.Compare(renderParameters.Format, "json", StringComparison.OrdinalIgnoreCase) != 0)
                return FormatCsvReport(propertyColumns, rendered);

            return FormatJsonReport(propertyColumns, rendered);
        }

        Response FormatCsvReport(IEnumerable<ReportProperty> propertyColumns, IEnumerable<ReportRow> rendered)
        {
            // Columns are deduplicated by property name, so the same name under different event
            // types shares one column.
            var header = propertyColumns.Select(c => c.PropertyName).Distinct().ToArray();

            var response = new Response
            {
                ContentType = "text/csv",
                Contents = s =>
                {
                    var w = new StreamWriter(s);
                    Csv.WriteRow(w, new[] {"EventId", "EventType", "Timestamp", "Timezone", "Message"}.Concat(header));

                    foreach (var row in rendered)
                    {
                        Csv.WriteRow(w, new object[]
                        {
                            row.EventId,
                            row.EventType.ToString("X8"),
                            row.Timestamp.DateTime.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffff"),
                            row.Timestamp.Offset.TotalHours,
                            row.RenderedMessage
                        }
                        .Concat(header.Select(c =>
                        {
                            object v;
                            // When a row lacks the property, v stays null and null is passed for
                            // that cell.
                            row.Values.TryGetValue(c, out v);
                            return v;
                        })));
                    }

                    // The writer buffers its output, so it is flushed before the stream to make
                    // sure all rows reach the response.
                    w.Flush();
                    s.Flush();
                }
            };
            // The header makes a browser save the CSV as export.csv rather than display it.
            response.Headers.Add("Content-Disposition", "attachment; filename=export.csv");
            return response;
        }

        Response FormatJsonReport(IEnumerable<ReportProperty> propertyColumns, IEnumerable<ReportRow> rendered)
        {
            var result = new ReportResultPart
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
            return Json(result);
        }

        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
