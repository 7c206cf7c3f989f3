/*
 * Callers pass event arrays to Write or WriteAsync, which enqueue them under a lock and wait for
 * one background thread to commit them. That thread drains the queue into batches bounded by event
 * count and passes them to a commit delegate. It then completes or fails each write; by default
 * the delegate puts every event into one store transaction. A full queue, or a write not begun
 * within the queue timeout, is rejected with an exhausted-store error. Dispose stops new writes
 * and waits for the queue to drain.
 */
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Native;
using Serilog;

namespace Seq.Engine.Storage;

/// <summary>
/// Coalesces event writes into shared transactions.
///
/// Follows the classic group-commit pattern used by relational databases: several overlapping writes are collated into a single transaction
/// and written as a unit. When the number of written events exceeds the batch size limit, the collation is broken, and a new one begins; in this way
/// throughput can be bounded and memory use (and latency) controlled.
/// </summary>
internal sealed class WriteQueue : IDisposable
{
    readonly int _batchSizeLimit;
    readonly TimeSpan _queueTimeout;
    readonly int _pendingWriteLimit;
    /// <summary>
    /// Receives the event arrays of one batch in queue order.
    /// </summary>
    readonly Action<IEnumerable<(FlatEvent, StorageSchema)[]>> _commit;
    readonly Queue<QueuedWrite> _pending = new();
    /// <summary>
    /// Guards _pending and _stopping; the writer thread waits on it for work.
    /// </summary>
    readonly object _sync = new();
    readonly Thread _writer;
    bool _stopping;

    public WriteQueue(Flare.Store store, int batchSizeLimit, TimeSpan queueTimeout, int pendingWriteLimit)
        : this(
            batchSizeLimit,
            queueTimeout,
            pendingWriteLimit,
            batches =>
            {
                Commit(batches, store);
            }) { }

    public WriteQueue(
        int batchSizeLimit,
        TimeSpan queueTimeout,
        int pendingWriteLimit,
        Action<IEnumerable<(FlatEvent, StorageSchema)[]>> commit)
    {
        _batchSizeLimit = batchSizeLimit;
        _queueTimeout = queueTimeout;
        _pendingWriteLimit = pendingWriteLimit;
        _commit = commit;

        // A background thread does not keep the process alive, and starting it here makes the
        // queue usable at once.
        _writer = new Thread(Run) { IsBackground = true, Name = "Write Queue" };
        _writer.Start();
    }

    public async Task WriteAsync((FlatEvent flatEvent, StorageSchema)[] events)
    {
        var timer = EngineMetrics.WriteQueueDuration.StartTimer();

        try
        {
            var write = Enqueue(events, timer);

            // Neither a timeout nor a commit failure throws here; only the cancellation check and
            // the second await observe the outcome.
            await write.Completion
                .WaitAsync(_queueTimeout)
                .ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            CancelIfNotStarted(write, timer);

            try
            {
                // An exception is handed to timer.Fail and is swallowed only when that call
                // returns true.
                await write.Completion.ConfigureAwait(false);
            }
            catch (Exception ex) when (timer.Fail(ex))
            {
                // ignored
            }
        }
        finally
        {
            timer?.Dispose();
        }
    }

    public void Write((FlatEvent flatEvent, StorageSchema)[] events)
    {
        using var timer = EngineMetrics.WriteQueueDuration.StartTimer();
        var write = Enqueue(events, timer);
        // The result of the wait is ignored; CancelIfNotStarted decides whether the write is
        // abandoned.
        write.Wait(_queueTimeout);
        CancelIfNotStarted(write, timer);

        try
        {
            write.Completion.GetAwaiter().GetResult();
        }
        catch (Exception ex) when (timer.Fail(ex))
        {
            // ignored
        }
    }

    QueuedWrite Enqueue((FlatEvent, StorageSchema)[] events, HistogramTimer<FallibleAttributes> timer)
    {
        var write = new QueuedWrite(events);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_stopping, this);

            // With a limit of 100 and 100 writes queued, the 101st throws at once without being
            // queued.
            if (_pending.Count >= _pendingWriteLimit)
            {
                timer.Fail(ErrorTypes.Of(typeof(Flare.Ffi.Result.ExhaustedErrorException)));
                throw new Flare.Ffi.Result.ExhaustedErrorException("The store is temporarily read-only.");
            }

            _pending.Enqueue(write);
            Monitor.Pulse(_sync);
        }

        return write;
    }

    static void CancelIfNotStarted(QueuedWrite write, HistogramTimer<FallibleAttributes> timer)
    {
        // A failed cancel means the write goes ahead, and its outcome is then awaited without a
        // timeout.
        if (!write.TryCancel())
            return;

        timer.Fail(ErrorTypes.Of(typeof(Flare.Ffi.Result.ExhaustedErrorException)));
        throw new Flare.Ffi.Result.ExhaustedErrorException("The store is temporarily read-only.");
    }

    void Run()
    {
        var batch = new List<QueuedWrite>();

        while (true)
        {
            lock (_sync)
            {
                // Looping guards against spurious wakeups and exits once there is work or Dispose
                // was called.
                while (_pending.Count == 0 && !_stopping)
                    Monitor.Wait(_sync);

                // Stopping only on an empty queue drains writes still pending at Dispose.
                if (_pending.Count == 0)
                    break;

                var size = 0;
                // The first write is always taken; later ones only while the total stays below the
                // limit. With a limit of 1000 and writes of 600, 300 and 200, the 600 and 300 are
                // batched (900), and the 200 waits.
                while (_pending.TryPeek(out var w) && (batch.Count == 0 || size + w.Events.Length < _batchSizeLimit))
                {
                    _pending.Dequeue();
                    // Writes that fail TryBegin are dropped without being committed.
                    if (w.TryBegin())
                    {
                        batch.Add(w);
                        size += w.Events.Length;
                    }
                }
            }

            if (batch.Count > 0)
            {
                // Runs outside the lock so callers can keep enqueueing during a commit.
                Execute(batch);
                batch.Clear();
            }
        }
    }

    void Execute(List<QueuedWrite> batch)
    {
        try
        {
            _commit(batch.Select(w => w.Events));
        }
        catch (Exception ex)
        {
            // A lone write has nothing to isolate, so it fails directly without a retry.
            if (batch.Count == 1)
            {
                batch[0].Fail(ex);
                return;
            }

            Log.Warning(ex, "A coalesced write failed; re-trying the individual writes");

            // Retrying each write alone means one bad write fails only itself.
            foreach (var write in batch)
            {
                try
                {
                    _commit(new[] { write.Events });
                    write.Complete();
                }
                catch (Exception ex2)
                {
                    write.Fail(ex2);
                }
            }

            return;
        }

        foreach (var write in batch)
            write.Complete();
    }

    static void Commit(IEnumerable<(FlatEvent flatEvent, StorageSchema)[]> batches, Flare.Store store)
    {
        using (var timer = EngineMetrics.WriteDuration.StartTimer())
        {
            try
            {
                using (var writer = store.BeginWrite())
                {
                    foreach (var events in batches)
                    {
                        for (var i = 0; i < events.Length; i++)
                        {
                            var (flatEvent, schema) = events[i];
                            var (key, content) = flatEvent;

                            // Clears the low part of the key before Put. The key Put returns is
                            // written back into the caller's array, which is shared by reference.
                            key = new(key.Big, 0);

                            key = writer.Put(schema.ToNativeStorageObject(), key, content);
                            events[i] = (new(key, content), schema);
                        }
                    }

                    // Any exception from Put skips this call, so nothing is committed unless every
                    // Put succeeds.
                    writer.Commit();
                }
            }
            catch (Exception ex) when (timer.Fail(ex))
            {
                // ignored
            }

            // Reached only if any exception was swallowed or none occurred.
            EngineMetrics.WriteTimeMilliseconds.Measure((long)timer.Elapsed.TotalMilliseconds);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // A repeated Dispose returns at once without joining.
            if (_stopping)
                return;

            _stopping = true;
            // Wakes the writer, which finishes the pending writes before exiting; Enqueue then
            // throws ObjectDisposedException.
            Monitor.Pulse(_sync);
        }

        _writer.Join();
    }
}
