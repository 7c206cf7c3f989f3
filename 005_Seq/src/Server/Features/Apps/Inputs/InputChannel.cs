/*
 * Accepts raw CLEF payloads from pluggable inputs and writes them to the event store through a
 * single background worker. Send checks, deserializes and encodes each payload on the caller's
 * thread, then queues it, dropping it if the queue is full. Activate starts the worker and waits
 * for it to signal that it is running. The worker writes queued events in batches and records
 * per-input size and count metrics after each write. Deactivate sets the stopping flag and joins
 * the worker, which drains the remaining queue before it exits. The concurrent queue is the only
 * data shared between senders and the worker; the lock guards the worker reference and the state
 * guard.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Seq.Config;
using Seq.Diagnostics.Ingestion;
using Seq.Diagnostics.Metrics;
using Seq.Diagnostics.Reports;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Events;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.InputOutput.Ingestion;
using Seq.Server.Features.Inputs;
using Seq.Server.Infrastructure;
using Seq.Server.Features.Settings;
using Serilog;

namespace Seq.Server.Features.Apps.Inputs;

sealed class InputChannel : IActiveComponent, IDiagnosticReporter
{
    /// <summary>
    /// Once the queue holds this many entries, Send logs an error and drops the new event without
    /// counting it as invalid.
    /// </summary>
    const int WriteQueueBoundedCapacity = 100_000;
    /// <summary>
    /// Upper bound on the events passed to a single event store Add call; also the capacity of the
    /// worker's reused buffer.
    /// </summary>
    const int WriteBatchMaximumCount = 1600;

    readonly IEventStore _eventStore;
    readonly IDataStore _dataStore;
    /// <summary>
    /// Read on every Send, so a changed setting applies from the next payload on.
    /// </summary>
    readonly Func<ulong> _rawEventContentLength;
    readonly ILogger _log = Log.ForContext<InputChannel>();
    readonly SeqStorageConfig _storageConfig;
    readonly IClock _clock;
    readonly ConcurrentQueue<(FlatEvent, Input)> _writeQueue = new();
    readonly Lock _sync = new();
    readonly ActiveComponentStateGuard _guard = new("Input Channel");

    Thread? _worker;
    /// <summary>
    /// Volatile so the worker loop and Send see the flag set by Deactivate without taking the lock.
    /// </summary>
    volatile bool _stopping;

    public InputChannel(IEventStore eventStore, IDataStore dataStore, SystemSettings settings, IClock clock, SeqStorageConfig storageConfig) :
        this(eventStore, dataStore, () => settings.Current.RawEventMaximumContentLength, clock, storageConfig)
    {
    }

    internal InputChannel(IEventStore eventStore, IDataStore dataStore, Func<ulong> rawEventMaximumContentLength, IClock clock, SeqStorageConfig storageConfig)
    {
        _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _rawEventContentLength = rawEventMaximumContentLength ?? throw new ArgumentNullException(nameof(rawEventMaximumContentLength));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _storageConfig = storageConfig ?? throw new ArgumentNullException(nameof(storageConfig));
    }

    public void Send(Input input, string clef)
    {
        if (clef == null) throw new ArgumentNullException(nameof(clef));
        // Once stopping, payloads are ignored with no log entry and no metric.
        if (_stopping) return;

        try
        {
            var maximumPayloadContentLength = _rawEventContentLength();

            // Compares the string length in characters against the limit.
            if ((ulong)clef.Length > maximumPayloadContentLength)
            {
                LogInvalidPayload(clef, "the payload exceeds the configured maximum length");
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();
                return;
            }

            var payload = IngestionSerializer.Deserialize(new StringReader(clef));
            if (payload == null)
            {
                LogInvalidPayload(clef, "deserialization failed");
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();
                return;
            }

            // The encoder gets twice the content limit as working capacity; a limit of 10,000
            // gives 20,000.
            var bufferCapacity = (long)maximumPayloadContentLength * 2L;
            var timestampPolicy = input.CreateTimestampPolicy(_clock, _storageConfig, IngestionLog.Log);

            var success = IngestEncoder.FromClefFormat(
                1, payload, input.InputSettings.AppliedProperties, timestampPolicy, bufferCapacity,
                out var encoded, out var failureReason);

            if (!success)
            {
                LogInvalidPayload(clef, failureReason);
                input.InvalidPayloads.Increment();
                ServerMetrics.InvalidPayloads.Increment();
                return;
            }

            // Counted as arrived before CanIngest, so an event refused there counts as arrived but
            // is neither invalid nor queued.
            input.ArrivedEvents.Increment();
            ServerMetrics.ArrivedEvents.Increment();

            if (!input.CanIngest(_dataStore, encoded!.Value))
            {
                return;
            }

            if (_writeQueue.Count < WriteQueueBoundedCapacity)
            {
                _writeQueue.Enqueue((encoded.Value, input));
            }
            else
            {
                IngestionLog.Log.ForContext<InputChannel>().Error("The input (app) write queue is congested and cannot accept a new event");    
            }
        }
        catch (Exception ex)
        {
            // Any unexpected failure while handling the payload is counted as an invalid payload
            // rather than passed to the caller.
            IngestionLog.Log.ForContext<InputChannel>().Error(ex, "Ingestion failed");
            input.InvalidPayloads.Increment();
            ServerMetrics.InvalidPayloads.Increment();
        }
    }

    public void Activate(CancellationToken cancellationToken)
    {
        _log.Debug("Starting input channel");

        using (_sync.EnterScope())
        {
            _guard.OnActivating();

            _stopping = false;
            _worker = new Thread(Run) { IsBackground = true, Name = "Input Channel" };

            // The worker sets this event as its first step; if that does not happen within 5
            // seconds, Activate throws before the guard is marked activated.
            using var waitStart = new ManualResetEvent(false);
            _worker.Start(waitStart);

            if (!waitStart.WaitOne(5000))
            {
                throw new InvalidOperationException("Input channel worker failed to start within 5 seconds.");
            }

            _guard.OnActivated();
        }
    }

    /// <summary>
    /// Each loop pass clears the reused buffer and writes one batch. An empty queue makes the
    /// worker sleep for a second, so after an idle spell an event can wait up to about a second. A
    /// failed batch is logged and lost, and the loop carries on.
    /// </summary>
    void Run(object? startSignal)
    {
        ((ManualResetEvent)startSignal!).Set();

        var sharedBuffer = new List<(FlatEvent, Input)>(WriteBatchMaximumCount);

        while (!_stopping)
        {
            try
            {
                sharedBuffer.Clear();

                if (!TryWriteBatch(sharedBuffer))
                {
                    // Kind of a no-op to efficiently wait for events to arrive
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Log @ Error because it's our problem (DB offline, etc) rather than external problem (bad payload, etc.
                _log.Error(ex, "Error in input channel; a batch of up to {WriteBatchMaximumCount} events was dropped", WriteBatchMaximumCount);
            }
        }

        try
        {
            _log.Information("Shutting down input channel; {AcceptedCount} queued events will be written", _writeQueue.Count);

            sharedBuffer.Clear();

            // After stopping is requested, batches keep being written until TryWriteBatch finds
            // the queue empty.
            while (TryWriteBatch(sharedBuffer))
            {
                sharedBuffer.Clear();
            }
            
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error during input channel shutdown");
        }
    }

    /// <summary>
    /// The buffer must arrive empty. It is filled with up to 1600 queued entries, written in one
    /// Add, and then measured per consecutive run of the same input. A batch queued as A, A, B, A
    /// reports A with 2 events, B with 1, then A with 1. Returns false only when nothing was
    /// dequeued.
    /// </summary>
    bool TryWriteBatch(List<(FlatEvent, Input)> sharedBuffer)
    {
        if (sharedBuffer.Count > 0)
        {
            throw new ArgumentException("Shared buffer was not clear prior to calling `TryWriteBatch()`.");
        }

        var eventCounter = sharedBuffer;

        while (eventCounter.Count < WriteBatchMaximumCount && _writeQueue.TryDequeue(out var entry))
        {
            eventCounter.Add(entry);
        }

        if (eventCounter.Count == 0) return false;

        // The store write comes before any measurement, so if Add throws, the batch records no
        // ingested metrics.
        _eventStore.Add(eventCounter.Select(t => t.Item1).ToArray());

        // Slow path to group event sizes by input, trusting our queue to be ordered by input to be efficient
        var measuredBytes = 0L;
        var measuredEvents = 0L;
        Input? current = null;

        foreach (var (encoded, input) in eventCounter)
        {
            if (current is null)
            {
                current = input;
            }
            else if (!ReferenceEquals(current, input))
            {
                current.IngestedBytes.Measure(measuredBytes);
                current.IngestedEvents.Measure(measuredEvents);
                ServerMetrics.IngestedData.Add(measuredBytes);
                ServerMetrics.IngestedEvents.Add(measuredEvents);

                measuredBytes = 0;
                measuredEvents = 0;

                current = input;
            }

            // Bytes are measured as the encoded event's length.
            measuredBytes += encoded.Value.Length;
            measuredEvents += 1;
        }

        // Flushes the counts for the last run, which the loop never closes itself.
        if (current is not null)
        {
            current.IngestedBytes.Measure(measuredBytes);
            current.IngestedEvents.Measure(measuredEvents);
            ServerMetrics.IngestedData.Add(measuredBytes);
            ServerMetrics.IngestedEvents.Add(measuredEvents);
        }

        return true;
    }

    void LogInvalidPayload(string clef, string? error)
    {
        // Logs at most the smallest of the content limit, 1024 and the payload length; a
        // 5,000-character payload with a 10,000 limit logs its first 1,024 characters.
        var sizeToLog = (int)Math.Min(Math.Min(_rawEventContentLength(), 1024), (ulong)clef.Length);
        var docStart = clef[..sizeToLog];
        IngestionLog.Log.ForContext<InputChannel>().Debug("Rejecting invalid event payload: {Error}; first {StartToLog} chars of {EventSize}: {DocumentStart:l}",
            error, sizeToLog, clef.Length, docStart);
    }

    #region Shutdown

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        Deactivate(disposing: false);
    }

    /// <summary>
    /// The stopping flag is set under the lock, but the join waits up to 25 seconds outside it. On
    /// a timeout, normal deactivation throws, while disposal only logs. The worker reference is
    /// cleared only after the join returns or times out.
    /// </summary>
    void Deactivate(bool disposing)
    {
        _log.Information("Stopping input channel");

        using (_sync.EnterScope())
        {
            _guard.OnDeactivating();

            _stopping = true;
        }

        if (!_worker!.Join(25000))
        {
            _log.Error("Could not stop the input channel in the allocated time.");

            if (!disposing)
            {
                throw new InvalidOperationException("Input channel could not be stopped in the allocated time.");
            }
        }

        _log.Debug("Input channel stopped");

        using (_sync.EnterScope())
        {
            _worker = null;

            _guard.OnDeactivated();
        }
    }

    /// <summary>
    /// With no running worker, Dispose only marks the guard disposed. Otherwise it first
    /// deactivates in disposing mode, where a join timeout does not throw.
    /// </summary>
    public void Dispose()
    {
        using (_sync.EnterScope())
        {
            if (_worker == null)
            {
                _guard.OnDisposed();

                return;
            }    
        }
        
        Deactivate(disposing: true);

        _guard.OnDisposed();
    }

    #endregion

    /// <summary>
    /// Reports the guard state and the number of events still waiting in the write queue.
    /// </summary>
    public void Report(DiagnosticReport report)
    {
        using (var section = report.BeginDataSection("Input Channel (Pluggable Inputs)"))
        {
            section.WriteData("Status", _guard.State);
            section.WriteData("Write Queue Count", _writeQueue.Count);
        }
    }
}
