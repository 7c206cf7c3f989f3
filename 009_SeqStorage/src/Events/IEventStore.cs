/*
 * Declares the event store contract: appending batches of events, deleting a storage range while
 * reporting retrieval statistics, and enumerating structured events in a range.
 */
using System.Collections.Generic;
using System.Threading;
using Seq.Storage.Structured;

namespace Seq.Storage.Events
{
    public interface IEventStore
    {
        void Add(StorageEventCreationData[] eventsCreationData, bool lazyFlush = false);
        RetrievalStatistics Delete(StorageRange range, CancellationToken cancel = default(CancellationToken));
        IEnumerable<StructuredEvent> Get(StorageRange range = default(StorageRange), RetrievalStatistics statistics = null, CancellationToken cancel = default(CancellationToken));
    }
}
