/*
 * Reads, writes, deletes and projects events in a store, using EventStoreRange and Projection to
 * describe which events a call covers.
 */
using System.Collections.Generic;
using System.Threading;
using Flare.Indexes;
using Flare.Storage;

namespace Flare.Events
{
    public interface IEventStore
    {
        void Add(StorageEventCreationData[] eventsCreationData);
        /// <summary>
        /// When statistics is given, it receives counters and the end condition of the read.
        /// </summary>
        IEnumerable<StructuredEvent> Get(EventStoreRange range, CancellationToken cancel, RetrievalStatistics? statistics = null);
        void Delete(EventStoreRange range, CancellationToken cancel);
        /// <summary>
        /// Unlike Delete, Drain reports where deletion can resume and whether it progressed.
        /// </summary>
        IncrementalDeletionResult Drain(EventStoreRange range, CancellationToken cancel);
        bool UpdateIndexes(IEnumerable<IndexDefinition> indexes, CancellationToken cancel);
        /// <summary>
        /// With a shared column buffer, rows may reuse one array.
        /// </summary>
        IEnumerable<QueryRow> Project(Projection projection, object[]? sharedColumnBuffer, CancellationToken cancel, RetrievalStatistics? statistics = null);
    }
}
