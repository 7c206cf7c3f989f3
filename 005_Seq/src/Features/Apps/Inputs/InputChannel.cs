/*
 * Accepts CLEF-formatted event text from pluggable inputs, then validates and encodes it on the
 * caller's thread. Accepted events go into an in-memory queue. A single background thread, started
 * by Activate, drains that queue in batches of up to 1600. It writes each batch to the event
 * store, then updates per-input and server-wide ingestion metrics. The queue is the only data
 * shared between Send callers and the worker, and the volatile stopping flag tells both sides to
 * wind down. Deactivate sets that flag under the lock, then waits outside it while the worker
 * flushes what remains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Config;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Diagnostics.Reports;
using Seq.Engine;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Events;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.Inputs;
using Seq.Features.Settings;
using Seq.InputOutput.Ingestion;
using Serilog;

namespace Seq.Features.Apps.Inputs;

internal sealed class InputChannel : IActiveComponent, IDisposable, IDiagnosticReporter
{
    /// <summary>
    /// Checked in Send before each enqueue; while the queue holds this many events or more, new
    /// events are dropped with an error log and no counter update.
    /// </summary>
    const int InputBufferBoundedCapacity = 100*1000;
    const int WriteBatchMaximumCount = 1600;
    
    readonly IEventStore _eventStore;
    readonly IDataStore _dataStore;
    readonly Func<ulong> _rawEventContentLength;
    readonly SeqStorageConfig _storageConfig;
    readonly ILogger _log = Log.ForContext<InputChannel>();
    readonly IClock _clock;
    /// <summary>
    /// Each entry carries its Input so the worker can attribute ingested bytes and counts to the
    /// right input after writing.
    /// </summary>
    readonly ConcurrentQueue<(FlatEvent Event, StorageSchema Type, Input Input)> _inputBuffer = new();
    readonly Lock _sync = new Lock();
    readonly ActiveComponentStateGuard _guard = new("Input Channel");
    Thread? _worker;
    /// <summary>
    /// Volatile so the worker loop and Send callers see the flag change without taking the lock.
    /// </summary>
    volatile bool _stopping;

    /// <summary>
    /// The lambda reads settings.Current on every call, so a changed maximum length applies to the
    /// next Send without rebuilding the channel.
    /// </summary>
    public InputChannel(IEventStore eventStore, IDataStore dataStore, SystemSettings settings, IClock clock,
        SeqStorageConfig storageConfig)
        : this(eventStore, dataStore, () => settings.Current.RawEventMaximumContentLength, clock, storageConfig)
    {
        // Delegating constructor
    }

    internal InputChannel(IEventStore eventStore, IDataStore dataStore, Func<ulong> rawEventMaximumContentLength,
        IClock clock, SeqStorageConfig storageConfig)
    {
        _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _rawEventContentLength = rawEventMaximumContentLength ?? throw new ArgumentNullException(nameof(rawEventMaximumContentLength));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _storageConfig = storageConfig ?? throw new ArgumentNullException(nameof(storageConfig));
    }

    public void Send(Input input, string clef)
    {
        if (clef is null) throw new ArgumentNullException(nameof(clef));
        if (_stopping)
        {
            // We're shutting down; the event is dropped without updating any counters
            return;
        }
        
        try
        {
            var maximumEventContentLength = _rawEventContentLength();
            // Compares the string's UTF-16 character count with the limit before any parsing; with
            // a limit of 1000, a 1001-character payload is rejected here.
            if ((ulong)clef.Length > maximumEventContentLength)
            {
                LogInvalidPayload(clef, "the payload exceeds the configured maximum length");
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();
                return;
            }

            var payload = IngestionSerializer.Deserialize(new StringReader(clef));
            if (payload is null)
            {
                LogInvalidPayload(clef, "deserialization failed");
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();
                return;
            }

            // With a maximum content length of 1000, the tolerance passed to the encoder is 2000.
            var latencyErrorTolerance = (long)maximumEventContentLength * 2;
            var timestampPolicy = input.CreateTimestampPolicy(_clock, _storageConfig, IngestionLog.Log);
            if (!IngestEncoder.FromClefFormat(1, payload, input.InputSettings.AppliedProperties, timestampPolicy, latencyErrorTolerance, out var result, out var failure))
            {
                LogInvalidPayload(clef, failure);
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();
                return;
            }

            // Counted only after encoding succeeds, so events later refused by CanIngest, late
            // samples and queue-full drops are still counted as arrived.
            input.ArrivedEvents.Increment();
            ServerMetrics.ArrivedEvents.Increment();
                
            var (flatEvent, schema) = result.Value;

            // A refused event returns quietly; no counter is updated here.
            if (!input.CanIngest(_dataStore, flatEvent)) return;

            // Only Series-schema events get the age check; other schemas are queued whatever their
            // timestamp.
            if (schema == StorageSchema.Series)
            {
                // Samples older than the metrics ingestion window are dropped.

                if (flatEvent.Key.AsTimestamp() < _clock.UtcNow.Subtract(_storageConfig.GetMetricsIngestionWindow()))
                {
                    input.LateSamples.Increment();
                    ServerMetrics.LateSamples.Increment();
                    return;
                }
            }

            if (_inputBuffer.Count >= InputBufferBoundedCapacity)
            {
                IngestionLog.Log.ForContext<InputChannel>().Error("The input (app) write queue is congested and cannot accept a new event");
                return;
            }

            // From here the event belongs to the worker thread; Send does not wait for it to be
            // written.
            _inputBuffer.Enqueue((flatEvent, schema, input));
        }
        catch (Exception ex)
        {
            // Any unexpected exception during validation or encoding is counted as an invalid
            // payload, the same as an explicit rejection.
            IngestionLog.Log.ForContext<InputChannel>().Error(ex, "Ingestion failed");
            input.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();
        }
    }

    public void Activate(CancellationToken cancellationToken)
    {
        _log.Debug("Starting input channel");
        // The lock serializes Activate, Deactivate and Dispose, so _worker and the guard state
        // change together.
        using (_sync.EnterScope())
        {
            _guard.OnActivating();
            // Resetting the flag lets a previously deactivated channel start a fresh worker.
            _stopping = false;
            _worker = new Thread(Run) { IsBackground = true, Name = "Input Channel" };

            using (ManualResetEvent startSignal = new ManualResetEvent(false))
            {
                _worker.Start(startSignal);
                // Waits until the thread is actually running; if it times out, the exception
                // leaves OnActivated uncalled.
                if (!startSignal.WaitOne(TimeSpan.FromSeconds(5)))
                    throw new InvalidOperationException("Input channel worker failed to start within 5 seconds.");
            }

            _guard.OnActivated();
        }
    }

    /// <summary>
    /// Setting the signal first releases Activate, which is blocked inside the lock waiting for it.
    /// </summary>
    void Run(object? startSignal)
    {
        ((ManualResetEvent)startSignal!).Set();
        
        var batchBuffer = new List<(FlatEvent Event, StorageSchema Type, Input Input)>(WriteBatchMaximumCount);
        while (!_stopping)
        {
            try
            {
                // Clear the buffer before appending new data
                batchBuffer.Clear();

                // False means the queue was empty, so after an idle pass a newly queued event can
                // wait about one second before being written.
                if (!TryWriteBatch(batchBuffer))
                {
                    // Idle sleep
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Events already dequeued into the failed batch are not re-queued, and the loop
                // carries on with the next batch.
                _log.Error(ex, "Error in input channel; a batch of up to {WriteBatchMaximumCount} events was dropped", WriteBatchMaximumCount);
                // Don't exit the loop
            }
        }        

        try
        {
            // Runs only after the stopping flag is seen, draining the queue batch by batch until
            // TryWriteBatch finds it empty.
            _log.Information("Shutting down input channel; {AcceptedCount} queued events will be written", _inputBuffer.Count);
            
            // Writing all remaining events
            batchBuffer.Clear();
            while (TryWriteBatch(batchBuffer))
            {
                batchBuffer.Clear();
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error during input channel shutdown");
        }
    }
    
    /// <summary>
    /// Reuses the caller's list across batches to avoid allocating one per batch, and requires it
    /// empty on entry. Returns true only when at least one event was written.
    /// </summary>
    bool TryWriteBatch(List<(FlatEvent Event, StorageSchema Type, Input Input)> sharedBuffer)
    {
        if (sharedBuffer.Count > 0)
        {
            throw new ArgumentException("Shared buffer was not clear prior to calling `TryWriteBatch()`.");
        }

        var batchBuffer = sharedBuffer;

        // The count is tested before TryDequeue, so an event is never dequeued and then left out
        // of the batch.
        while (batchBuffer.Count < WriteBatchMaximumCount && _inputBuffer.TryDequeue(out var eto))
        {
            batchBuffer.Add(eto);
        }

        if (batchBuffer.Count == 0)
        {
            return false;
        }
        
        // The store receives a separate array, so clearing the shared list for the next batch does
        // not affect what was handed over.
        _eventStore.Add(batchBuffer.Select(t => (t.Event, t.Type)).ToArray());

        // Update metrics: Accumulate bytes and count per input, then measure in bulk
        // Group by input to minimize measurements while allowing per-input granularity
        
        long batchByteCount = 0;
        long batchEventCount = 0;
        Input? currentInput = null;

        // Groups consecutive runs by reference, not by distinct input: a batch of inputs A, A, B,
        // A gives three measurements, A with 2 events, B with 1, then A with 1.
        foreach (var (flatEvent, _, input) in batchBuffer)
        {
            if (currentInput is null)
            {
                currentInput = input;
            }
            else if (!ReferenceEquals(currentInput, input))
            {
                // Different input detected - measure accumulated data for the previous input
                currentInput.IngestedBytes.Measure(batchByteCount);
                currentInput.IngestedEvents.Measure(batchEventCount);
                ServerMetrics.IngestedData.Add(batchByteCount);
                ServerMetrics.IngestedEvents.Add(batchEventCount);

                // Reset accumulators and switch to new input
                batchByteCount = 0;
                batchEventCount = 0;
                currentInput = input;
            }
            
            // Bytes are measured as the length of the encoded event value, not the original CLEF
            // text.
            batchByteCount += flatEvent.Value.Length;
            batchEventCount++;
        }

        // Measure the final accumulated data for the last input
        if (currentInput is not null)
        {
            currentInput.IngestedBytes.Measure(batchByteCount);
            currentInput.IngestedEvents.Measure(batchEventCount);
            ServerMetrics.IngestedData.Add(batchByteCount);
            ServerMetrics.IngestedEvents.Add(batchEventCount);
        }

        return true;
    }
    
    void LogInvalidPayload(string clef, string? error)
    {
        // The sample length is the smallest of the payload length, the configured maximum and
        // 1024. A 5000-character payload under a 262144 limit logs 1024 characters, and a
        // 300-character one logs all 300. The inner minimum keeps the int cast in range.
        var sampleLength = Math.Min(clef.Length, (int)Math.Min(_rawEventContentLength(), 1024UL));
        var sample = clef.Substring(0, sampleLength);
        // Logged at Debug level, so rejected samples only appear when debug logging is enabled for
        // the ingestion log.
        IngestionLog.Log.ForContext<InputChannel>().Debug("Rejecting invalid event payload: {Error}; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
            error,
            sampleLength,
            clef.Length,
            sample);
    }

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        // The public path passes false, so a worker that fails to stop in time raises an exception
        // to the caller.
        Deactivate(false);
    }

    void Deactivate(bool disposing)
    {
        _log.Information("Stopping input channel");
        
        using (_sync.EnterScope())
        {
            // The flag is set under the lock so it cannot interleave with an Activate that is
            // resetting it.
            _guard.OnDeactivating();

            // Signal the worker to stop
            _stopping = true;
        }

        // Do it outside the lock to avoid deadlocks
        if (!_worker!.Join(TimeSpan.FromSeconds(25)))
        {
            // After the 25-second join times out, the disposing path only logs the error; it still
            // clears _worker and marks the guard deactivated.
            _log.Error("Could not stop the input channel in the allocated time.");
            if (!disposing)
            {
                throw new InvalidOperationException("Input channel could not be stopped in the allocated time.");
            }
        }
        _log.Debug("Input channel stopped");

        using (_sync.EnterScope())
        {
            // A null _worker is how Dispose recognizes a channel that is not running.
            _worker = null;
            _guard.OnDeactivated();
        }
    }
    
    public void Dispose()
    {
        using (_sync.EnterScope())
        {
            // A channel never activated, or already deactivated, is marked disposed without a
            // join.
            if (_worker is null)
            {
                _guard.OnDisposed();
                return;
            }
        }

        // Passing true suppresses the timeout exception, so Dispose always reaches OnDisposed.
        Deactivate(true);
        _guard.OnDisposed();
    }

    public void Report(DiagnosticReport report)
    {
        using (var section = report.BeginDataSection("Input Channel (Pluggable Inputs)"))
        {
            section.WriteData("Status", _guard.State);
            // The count is a snapshot and may change while the report is being written.
            section.WriteData("Write Queue Count", _inputBuffer.Count);
        }
    }
}
