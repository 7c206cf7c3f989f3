/*
 * Opens a native store in standalone or clustered mode, sends event writes through a batching
 * write queue, and runs text commands and queries through cursors. Every public constructor ends
 * in the private one. It resolves the data path, creates the data file's directory, initializes
 * Flare diagnostics, maps the limits onto StoreLimits, then opens the store and the write queue.
 * Leadership and write-mode changes are "exec sp_..." commands that go through the same query
 * path. After Dispose, writes, queries and predicate preparation throw ObjectDisposedException.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Flare;
using Seq.Engine.Certificates;
using Seq.Engine.Events;
using Seq.Engine.Flat;
using Serilog;

namespace Seq.Engine.Storage;

internal sealed class StorageEngine : IDisposable
{
    readonly Store _store;
    bool _isDisposed;

    public StorageEngine(
        string dataFile,
        StorageEngineDiagnosticsConfiguration diagnosticsConfiguration = default,
        StorageEngineLimitsConfiguration limitsConfiguration = default)
        : this(true, dataFile, null, null, null, diagnosticsConfiguration, limitsConfiguration)
    {
    }

    public StorageEngine(
        string dataFile,
        string listenUri,
        CertificateBundle? listenTlsCertificate,
        byte[] authenticationKey,
        StorageEngineDiagnosticsConfiguration diagnosticsConfiguration = default,
        StorageEngineLimitsConfiguration limitsConfiguration = default)
        : this(false, dataFile, listenUri ?? throw new ArgumentNullException(nameof(listenUri)), listenTlsCertificate,
            authenticationKey ?? throw new ArgumentNullException(nameof(authenticationKey)), diagnosticsConfiguration,
            limitsConfiguration)
    {
    }

    /// <summary>
    /// Standalone engine built from StorageEngineLimits. Only the working-set limit and the query
    /// worker priority carry over; every other limit takes the private constructor's fallback.
    /// </summary>
    public StorageEngine(string dataFile, Queries.PerformanceCounters sharedCounters, StorageEngineLimits limits)
        : this(true, dataFile, limitsConfiguration: ToLimitsConfiguration(limits))
    {
    }

    /// <summary>
    /// A clustered engine as a single node: the peer is not dialled, and a leader starts leading.
    /// </summary>
    public StorageEngine(
        string dataFile,
        Queries.PerformanceCounters sharedCounters,
        string nodeName,
        NodeRole role,
        string listenUri,
        CertificateBundle? listenTlsCertificate,
        string? peerUri,
        string authenticationKey,
        StorageEngineLimits limits)
        : this(dataFile, listenUri, listenTlsCertificate,
            Encoding.UTF8.GetBytes(authenticationKey ?? throw new ArgumentNullException(nameof(authenticationKey))),
            limitsConfiguration: ToLimitsConfiguration(limits))
    {
        // The constructor chain has finished by this point, so the store and write queue exist
        // before sp_lead runs.
        if (role == NodeRole.Leader)
            Promote();
    }

    /// <summary>
    /// The five nulls make the private constructor fall back to 0 for the thread, working-set and
    /// concurrency limits, 600000 ms for the metrics window, and 100 ms for leader idle sleep.
    /// </summary>
    static StorageEngineLimitsConfiguration ToLimitsConfiguration(StorageEngineLimits limits) =>
        new(limits.WorkingSetLimit, limits.ReduceQueryWorkerPriority, null, null, null, null, null);

    StorageEngine(
        bool standalone,
        string dataFile,
        string? listenUri = null,
        CertificateBundle? listenTlsCertificate = null,
        byte[]? authenticationKey = null,
        StorageEngineDiagnosticsConfiguration diagnosticsConfiguration = default,
        StorageEngineLimitsConfiguration limitsConfiguration = default)
    {
        // The path is made absolute first, so a bare file name such as "data.db" still has a
        // directory for GetDirectoryName to return.
        dataFile = Path.GetFullPath(dataFile ?? throw new ArgumentNullException(nameof(dataFile)));

        Log.Debug("Opening storage engine on {DataFilePath}", dataFile);

        Directory.CreateDirectory(Path.GetDirectoryName(dataFile) ?? throw new Exception("Data file path must be qualified."));

        Flare.Diagnostics.Initialize(
            diagnosticsConfiguration.OtlpEndpoint,
            diagnosticsConfiguration.OtlpProtocol,
            diagnosticsConfiguration.OtlpHeaders,
            diagnosticsConfiguration.OtlpResourceAttributes,
            diagnosticsConfiguration.SelfToStderr);

        // A missing limit becomes 0, except the metrics ingestion window, which falls back to
        // 600000 ms (ten minutes).
        var storeLimits = new StoreLimits
        {
            WorkingSetLimitBytes = limitsConfiguration.WorkingSetLimit ?? 0,
            DeprioritizeQueryWorkers = limitsConfiguration.ReduceQueryWorkerPriority,
            QueryThreadPoolSize = limitsConfiguration.QueryThreadPoolSize ?? 0,
            QueryThreadWorkingSetLimitBytes = limitsConfiguration.QueryThreadWorkingSetLimitBytes ?? 0,
            ConcurrentQueryLimit = limitsConfiguration.ConcurrentQueryLimit ?? 0,
            MetricsIngestionWindowMilliseconds = limitsConfiguration.MetricsIngestionWindowMilliseconds ?? 600000,
        };

        // Clustered mode rejects PEM bundles before anything opens. A null certificate passes a
        // null filename and password.
        _store = standalone
            ? Store.OpenStandalone(dataFile, storeLimits)
            : listenTlsCertificate is PemCertificateBundle
                ? throw new NotSupportedException($"The cluster listener certificate `{listenTlsCertificate.Filename}` is a PEM file; cluster TLS requires a `.pfx` bundle.")
                : Store.OpenClustered(dataFile,
                    listenUri!, listenTlsCertificate?.Filename,
                    listenTlsCertificate?.Password, authenticationKey!,
                    storeLimits,
                    limitsConfiguration.LeaderWorkerIdleSleepMilliseconds ?? 100);

        // The queue is built after the store it writes into.
        _writeQueue = new WriteQueue(_store, WriteQueueBatchSizeLimit, WriteQueueTimeout, WriteQueuePendingWriteLimit);
    }

    public void Promote()
    {
        ExecuteNonQuery("exec sp_lead()");
    }

    public void EnableWrites()
    {
        ExecuteNonQuery("exec sp_make_writable()");
    }

    /// <summary>
    /// sp_drain streams rows whose first column is a bool, and the loop stops at the first true
    /// one. Breaking out disposes the enumerator, which closes the cursor. The one-element buffer
    /// is reused, so each row overwrites the last. A cancelled token ends the wait with
    /// OperationCanceledException.
    /// </summary>
    public void DisableWrites(in CancellationToken cancellationToken)
    {
        var parameters = new object[1];

        foreach (var row in Query("exec sp_drain()", parameters, cancellationToken))
        {
            if ((bool) row.ColumnValues[0])
                break;
        }
    }

    /// <summary>
    /// Same drain as DisableWrites, but it cannot be cancelled and waits until sp_drain reports
    /// true or runs out of rows.
    /// </summary>
    public void MakeReadOnly() => DisableWrites(CancellationToken.None);

    public void RelinquishLeadership() => ExecuteNonQuery("exec sp_follow(null)");

    /// <summary>
    /// A single node has no other to yield to, so leadership is granted unless the wait is cancelled.
    /// </summary>
    public bool TryAcceptLeadership(CancellationToken cancel) => !cancel.IsCancellationRequested;

    /// <summary>
    /// Repeat calls do nothing. The write queue is disposed before the store it writes into.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;

        _isDisposed = true;

        _writeQueue.Dispose();
        _store.Dispose();
    }

    const int WriteQueueBatchSizeLimit = 3200;

    static readonly TimeSpan WriteQueueTimeout = TimeSpan.FromSeconds(7);

    const int WriteQueuePendingWriteLimit = 1024;

    readonly WriteQueue _writeQueue;

    /// <summary>
    /// Queues the batch and waits on the write queue synchronously; AddAsync returns the queue's
    /// task instead.
    /// </summary>
    public void Add((FlatEvent Event, StorageSchema Schema)[] events)
    {
        RequireNotDisposed();

        _writeQueue.Write(events);
    }

    public Task AddAsync((FlatEvent Event, StorageSchema Schema)[] events)
    {
        RequireNotDisposed();

        return _writeQueue.WriteAsync(events);
    }

    void RequireNotDisposed()
    {
        if (_isDisposed)
            throw new ObjectDisposedException(typeof(StorageEngine).FullName);
    }

    /// <summary>
    /// Count() enumerates every row, so the command runs to completion and its cursor is closed.
    /// Any failure surfaces here as an exception.
    /// </summary>
    public void ExecuteNonQuery(string command)
    {
        // May throw
        var count = Query(command).Count();
    }

    public IEnumerable<QueryRow> Query(
        string query,
        object[]? sharedColumnBuffer = null,
        CancellationToken cancel = default)
    {
        return Query(Encoding.UTF8.GetBytes(query), sharedColumnBuffer, cancel);
    }

    /// <summary>
    /// The cursor begins eagerly, outside the iterator, so errors in starting the query are thrown
    /// at this call rather than on first enumeration. Rows are still produced lazily by
    /// QueryInternal.
    /// </summary>
    public IEnumerable<QueryRow> Query(
        Span<byte> query,
        object[]? sharedColumnBuffer = null,
        CancellationToken cancel = default)
    {
        RequireNotDisposed();

        Cursor? cursor = null;
        NativeCancellationToken? nativeCancel = null;
        // Read once, so the trace parent is cleared only if it was set.
        var tracing = EventStoreTraceContext.IsActive;

        try
        {
            if (tracing)
                Flare.Diagnostics.SetTraceParent(System.Diagnostics.Activity.Current?.Id);

            // The linked native token lets cancelling the managed token reach the running native
            // query.
            nativeCancel = NativeCancellationToken.CreateLinked(cancel);

            cursor = _store.BeginQuery(query, nativeCancel);
        }
        catch
        {
            nativeCancel?.Dispose();
            cursor?.Dispose();
            throw;
        }
        finally
        {
            // The trace parent is set only around BeginQuery and is cleared whether or not it
            // throws.
            if (tracing)
                Flare.Diagnostics.SetTraceParent(null);
        }

        return QueryInternal(cursor, nativeCancel, sharedColumnBuffer, cancel);
    }

    /// <summary>
    /// Iterator that owns the cursor and native token. Its finally runs when rows are exhausted,
    /// when an exception escapes, or when the caller disposes the enumerator early.
    /// </summary>
    static IEnumerable<QueryRow> QueryInternal(
        Cursor cursor,
        NativeCancellationToken nativeCancel,
        object[]? sharedColumnBuffer = null,
        CancellationToken cancel = default)
    {
        try
        {
            while (TryGetNext(cursor, out var current))
            {
                // Cancellation is checked after each fetch, before a row is built.
                cancel.ThrowIfCancellationRequested();

                Row row = default;
                current.GetRow(out row);

                // When a shared buffer is given, every yielded QueryRow holds the same array, so a
                // row must be consumed before moving on. The buffer's length, not the row's column
                // count, decides how many columns are read; a one-element buffer reads only the
                // first column.
                var values = sharedColumnBuffer ?? new object[row.CountColumns()];

                for (var i = 0; i < values.Length; i++)
                {
                    ReadOnlySpan<byte> value = default;
                    // TryGetColumn takes no index, so each call yields the following column. A row
                    // shorter than the buffer throws InvalidDataException.
                    if (!row.TryGetColumn(out value))
                        ThrowMissingColumn();

                    values[i] = Structured.Serializer.DeserializeValue(value);
                }

                yield return new QueryRow(values);
            }

            // Reports a cancellation that arrived during the final fetch instead of ending as if
            // the results were complete.
            cancel.ThrowIfCancellationRequested();
        }
        finally
        {
            nativeCancel.Dispose();
            cursor.Close();
        }
    }

    static void ThrowMissingColumn()
    {
        throw new InvalidDataException("Missing column.");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    static bool TryGetNext(Cursor cursor, out CursorResult current)
    {
        // A done result becomes false with a default out value, so the while loop in QueryInternal
        // stops.
        var result = cursor.TryMoveNext();

        if (result.IsDone)
        {
            current = default;
            return false;
        }

        current = result;
        return true;
    }

    public PreparedPredicate PreparePredicate(string predicate)
    {
        // The store builds the predicate from its text and returns it for later use.
        RequireNotDisposed();

        return _store.CreatePredicate(predicate);
    }
}
