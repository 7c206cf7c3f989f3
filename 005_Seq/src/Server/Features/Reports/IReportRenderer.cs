/*
 * Contract for producing report rows from a filter and per-type property columns, with an optional
 * row cap, UTC date range and short-circuit limit.
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Features.Reports
{
    public interface IReportRenderer
    {
        IEnumerable<ReportRow> Render(string filter, IEnumerable<ReportProperty> propertyColumns, int? max = null, DateTime? fromDateUtc = null, DateTime? toDateUtc = null, long? shortCircuitAfter = null);
    }
}
