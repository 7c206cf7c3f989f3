/*
 * Builds report rows from stored events whose type has requested property columns, optionally
 * narrowed by a parsed user filter and a UTC date range. Render groups the columns by event type
 * and turns those types into the store range's type predicate. It then maps each returned event to
 * a ReportRow of the chosen values. As an iterator, Render does its logging, parsing and querying
 * only once enumeration starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Events;
using Seq.Storage.Filters;
using Seq.Storage.Serilog;
using Seq.Storage.Structured;
using Serilog;

namespace Seq.Server.Features.Reports
{
    public class ReportRenderer : IReportRenderer
    {
        static readonly ILogger _log = Log.ForContext<ReportRenderer>();
        readonly IEventStore _store;

        public ReportRenderer(IEventStore store)
        {
            _store = store;
        }

        public IEnumerable<ReportRow> Render(
            string filter,
            IEnumerable<ReportProperty> propertyColumns,
            int? max = null,
            DateTime? fromDateUtc = null,
            DateTime? toDateUtc = null,
            long? shortCircuitAfter = null)
        {
            _log.Debug("Rendering report with {@RenderParams}", new { filter, propertyColumns, max, fromDateUtc, toDateUtc });
            // Maps each event type hash to its column names in input order, e.g. columns (7,"A"),
            // (9,"B"), (7,"C") give 7→[A,C] and 9→[B].
            var columnsByType = propertyColumns
                .ToLookup(p => p.EventType)
                .ToDictionary(g => g.Key, g => g.Select(rp => rp.PropertyName).ToArray());

            var reportedTypes = new HashSet<uint>(columnsByType.Keys);

            IStructuredEventFilter structuredFilter = null;
            Func<uint, bool> propertyFilter = null;
            if (!string.IsNullOrWhiteSpace(filter))
                UserExpressionSyntax.ParseStrict(filter, out structuredFilter, out propertyFilter);

            // Only types with columns are fetched, and a filter that also restricts types must
            // agree: with columns for 7 and 9 and a filter accepting 9 and 12, only 9 is fetched.
            if (propertyFilter == null)
            {
                propertyFilter = reportedTypes.Contains;
            }
            else
            {
                // The predicate is copied first, because a lambda capturing the reassigned
                // variable would end up calling itself.
                var calculated = propertyFilter;
                propertyFilter = et => reportedTypes.Contains(et) && calculated(et);
            }

            var rng = new StorageRange
            {
                Direction = TraversalDirection.Backward,
                IsRelevantEventTypeHash = propertyFilter,
                RangeStartUtc = fromDateUtc,
                RangeEndUtc = toDateUtc,
                Filter = structuredFilter,
                ShortCircuitAfter = shortCircuitAfter,
            };

            var count = 0;
            foreach (var evt in _store.Get(rng))
            {
                count++;

                string[] requestedColumns;
                // Every row needs a column list, so an event whose type has none ends enumeration
                // with an exception.
                if (!columnsByType.TryGetValue(evt.Hash, out requestedColumns))
                    throw new InvalidOperationException("Retrieved an event not being reported on.");

                var sle = evt.ToSerilogEvent();

                yield return new ReportRow(
                    sle.Id,
                    sle.Timestamp,
                    sle.MessageTemplateHash,
                    evt.RenderedMessage,
                    requestedColumns.Select(rp =>
                    {
                        // These three names read built-in event fields instead of properties, and
                        // the string match is exact and case-sensitive.
                        if (rp.Equals("@Exception"))
                            return new KeyValuePair<string, object>(rp, sle.Exception);
                        if (rp.Equals("@Level"))
                            return new KeyValuePair<string, object>(rp, sle.Level);
                        if (rp.Equals("@Id"))
                            return new KeyValuePair<string, object>(rp, sle.Id.ToEventDocumentId());

                        // A missing property stays null and is dropped by the Where below, so
                        // Values holds only columns the event has. A name repeated for the same
                        // type makes ToDictionary throw.
                        object propValue = null;
                        if (evt.Properties != null)
                            evt.Properties.TryGetValue(rp, out propValue);
                        return new KeyValuePair<string, object>(rp, propValue);
                    }).Where(rp => rp.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value));

                // The check runs after yielding, so max 3 returns three rows and stops. With max
                // null it is never true, and enumeration runs until the store's sequence ends.
                if (max == count)
                    break;
            }
        }
    }
}
