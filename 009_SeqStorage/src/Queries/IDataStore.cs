/*
 * Contract for an event store: run a query over an optional UTC range, page through filtered
 * events with retrieval statistics, delete the events a filter matches, and clean a cache.
 */
using System;
using System.Threading;
using Seq.Storage.Queries.Deprecated;
using Seq.Storage.Queries.Executor;
using Seq.Storage.Structured;

namespace Seq.Storage.Queries
{
    public interface IDataStore
    {
        QueryResult Query(string query, DateTime? rangeStartUtc, DateTime? rangeEndUtc, string filter = null, CancellationToken? cancel = null);
        StructuredEvent[] GetFilter(int count, Guid? startAfter, Guid? startFrom, DateTime? rangeStartUtc, DateTime? rangeEndUtc, string filter, long? shortCircuitAfter, out EventRetrievalStatistics statistics);
        long DeleteFilter(DateTime? rangeStartUtc, DateTime? rangeEndUtc, string filter);
        void CleanCache();
    }
}
