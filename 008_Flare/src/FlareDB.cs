/*
 * Builds the storage stack and gives it a single entry point. The constructor makes one
 * SystemClock and an EventStore that receives the worker pool, memory thresholds and broadcast
 * channel, wraps that in a DataStore along with the counters, and then starts the broadcast
 * channel. Events, Query and Deprecated all go through that one DataStore.
 */
using Flare.Diagnostics.Memory;
using Flare.Events;
using Flare.Events.Broadcast;
using Flare.Events.Indexes;
using Flare.Events.Indexes.Expressions;
using Flare.Queries;
using Flare.Queries.Executor;
using Flare.Storage;
using Flare.Time;
using Flare.Workers;
using System;
using System.Threading;

namespace Flare
{
    public class FlareDB : IDataStore, IDisposable
    {
        private readonly EventStore _eventStore;
        private readonly DataStore _dataStore;
        private readonly WorkerPool _workerPool = new WorkerPool();
        private readonly MemoryThresholds _memoryThresholds = MemoryThresholds.FromFraction(.9);
        private readonly BroadcastChannel _broadcast = new BroadcastChannel();
        private readonly PerformanceCounters _counters = new PerformanceCounters();

        public FlareDB(IStorageEngine[] storageEngines, string extentsPath)
        {
            var clock = new SystemClock();
            this._eventStore = new EventStore(storageEngines, extentsPath,
                this._workerPool, this._memoryThresholds, this._broadcast, clock);
            this._dataStore = new DataStore(this._eventStore, clock, this._counters);
            // The channel is started only after both stores that use it have been built.
            this._broadcast.Start();
        }

        public void Dispose()
        {
            // The pool and channel that were handed to the event store are stopped before the
            // event store itself is disposed.
            this._workerPool.Stop();
            this._broadcast.Stop();
            this._eventStore.Dispose();
        }


        public IEventStore Events => this._dataStore;

        public QueryResult Query(string query, CancellationToken cancel, DateTime? rangeStartUtc, DateTime? rangeEndUtc,
            string filter = null, IndexExpression indexExpression = null) 
            => this._dataStore.Query(query, cancel, rangeStartUtc, rangeEndUtc, filter, indexExpression);

        /// <summary>
        /// This returns the same DataStore instance that Events returns, typed as the concrete
        /// class.
        /// </summary>
        public DataStore Deprecated => this._dataStore;
    }
}
