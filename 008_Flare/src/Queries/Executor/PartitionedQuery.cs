/*
 * Owns the partition results of one query together with the cancellation source their tasks share.
 * Dispose cancels and disposes that source only once, then observes each partition's exceptions. A
 * query built from a single partition has no source, so disposing it does nothing.
 */
using System;
using System.Threading;

namespace Flare.Queries.Executor
{
    internal sealed class PartitionedQuery<T> : IDisposable
    {
        private readonly PartitionResult<T>[] _partitions;
        private CancellationTokenSource _cts;

        public PartitionedQuery(PartitionResult<T>[] partitions, CancellationTokenSource cts)
        {
            _partitions = partitions;
            _cts = cts ?? throw new ArgumentNullException(nameof(cts));
        }

        public PartitionedQuery(PartitionResult<T> single)
        {
            _partitions = new[] { single };
        }

        public PartitionResult<T>[] Partitions => _partitions;

        public void Dispose()
        {
            if (_cts != null)
            {
                var cts = _cts;
                _cts = null;
                cts.Cancel();
                cts.Dispose();
                foreach (var p in _partitions)
                    p.ObserveExceptions();
            }
        }
    }
}
