/*
 * Obsolete V1 immutable holder for the settings of one report render: the query, a view id, an
 * optional count, an optional UTC date range, an optional short-circuit limit and an output
 * format. Every value is fixed in the constructor and exposed only through read-only properties.
 */
using System;
using Newtonsoft.Json;
using Nancy;
using Seq.Render;
using Seq.Server.Web.Datetime;
using Seq.Server.Web.Search;
using Newtonsoft.Json.Linq;
using Seq.Server.Data.Documents.V1.Queries;
using Seq.Server.Web.Api.V1.Reports.Entities;
using Seq.Storage.Events;
using Seq.Schema;
using Serilog;
using Seq.Storage;

namespace Seq.Server.Web.Api.V1.Reports
{
    [Obsolete("Handled via the events module in V2")]
    public class RenderParameters
    {
        readonly Query _query;
        readonly string _viewId;
        /// <summary>
        /// The nullable values are stored exactly as passed; the constructor neither validates them
        /// nor fills in defaults.
        /// </summary>
        readonly int? _count;
        readonly DateTime? _fromDateUtc;
        readonly DateTime? _toDateUtc;
        readonly long? _shortCircuitAfter;
        readonly string _format;
        readonly Guid _id;
 
        /// <summary>
        /// No argument is checked, so a null query, view id or format is kept as given.
        /// </summary>
        public RenderParameters(Query query, string viewId, int? count, DateTime? fromDateUtc, DateTime? toDateUtc, long? shortCircuitAfter, string format)
        {
            _query = query;
            _viewId = viewId;
            _count = count;
            _fromDateUtc = fromDateUtc;
            _toDateUtc = toDateUtc;
            _shortCircuitAfter = shortCircuitAfter;
            _format = format;
            // Each instance gets a new random Guid, so two parameter sets with identical values
            // still have distinct Ids.
            _id = Guid.NewGuid();
        }

        public Query Query
        {
            get { return _query; }
        }

        public string ViewId
        {
            get { return _viewId; }
        }

        public int? Count
        {
            get { return _count; }
        }

        public DateTime? FromDateUtc
        {
            get { return _fromDateUtc; }
        }

        public DateTime? ToDateUtc
        {
            get { return _toDateUtc; }
        }

        public long? ShortCircuitAfter
        {
            get { return _shortCircuitAfter; }
        }

        public string Format
        {
            get { return _format; }
        }

        public Guid Id
        {
            get { return _id; }
        }
    }
}
