/*
 * Opens a storage directory by building a StorageEngine for a path, wrapping it in an EventStore
 * with a new BroadcastChannel, and then wrapping that in a DataStore driven by the system clock.
 * Apart from Dispose and the ForPath factory, each public member simply forwards its arguments to
 * that inner DataStore and returns its result unchanged. Callers get an instance only through
 * ForPath, use it for queries, searches, deletion, reclamation, coalescing, index work and metric
 * searches, and then dispose it to release the engine.
 */
using Flare;
using Seq.Engine.Broadcast;
using Seq.Engine.Events;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Flat;
using Seq.Engine.Indexes;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Storage;
using Seq.Engine.Structured;
using Seq.Engine.Time;

namespace Seq.Engine.Queries;

/// <summary>
/// Provides access to a Seq storage directory without requiring a host
/// or events pipeline.
/// </summary>
/// <remarks>
/// Intended for offline tools that need to query stored events against a
/// known storage path. All search operations are synchronous.
/// </remarks>
public sealed class OfflineDataStore : IDisposable, IDataStore
{
	/// <summary>
	/// This instance owns the storage engine, and Dispose releases it. The inner DataStore,
	/// EventStore and BroadcastChannel built around it are not disposed by this class.
	/// </summary>
	readonly StorageEngine _storageEngine;
	/// <summary>
	/// Every query, search, delete, reclaim, coalesce, index and metric-search call is delegated
	/// here. Results and any exceptions therefore come straight from DataStore working over the
	/// same engine.
	/// </summary>
	readonly DataStore _inner;

	/// <summary>
	/// The constructor is private, so instances come only from ForPath. The engine passed in must
	/// not be disposed elsewhere while this store is in use.
	/// </summary>
	OfflineDataStore(StorageEngine storageEngine)
	{
		_storageEngine = storageEngine;
		// A fresh BroadcastChannel is created for each instance, so this store does not share one
		// with any other store. SystemClock.Instance gives the DataStore real wall-clock time.
		_inner = new DataStore(new EventStore(_storageEngine, new BroadcastChannel()), SystemClock.Instance);
	}

	/// <summary>
	/// Opens a data store for the storage directory at
	/// <paramref name="streamPath"/>.
	/// </summary>
	/// <param name="streamPath">The path to the storage directory.</param>
	/// <returns>An <see cref="OfflineDataStore"/> over the specified storage path.</returns>
	public static OfflineDataStore ForPath(string streamPath)
	{
		// Default diagnostics and limits configurations are passed in. The path is not checked
		// here, so any handling of a missing or invalid directory happens inside StorageEngine.
		var engine = new StorageEngine(streamPath, diagnosticsConfiguration: default, limitsConfiguration: default);
		// Ownership of the new engine passes to the returned store. The caller must dispose that
		// store to release the engine.
		return new OfflineDataStore(engine);
	}

	/// <inheritdoc/>
	public void Dispose() => _storageEngine.Dispose();

	/// <inheritdoc/>
	public QueryResult Query(
		string query,
		DateTimeRangeBounds bounds = default,
		SeqExpression filter = null,
		IndexExpression indexExpression = null,
		IReadOnlyDictionary<string, object> queryVariables = null,
		bool allowExplain = false,
		CancellationToken cancel = default) =>
		_inner.Query(query, bounds, filter, indexExpression, queryVariables, allowExplain, cancel);

	/// <inheritdoc/>
	public Flare.PreparedPredicate PreparePredicate(SeqExpression filter, StorageSchema schema) =>
		_inner.PreparePredicate(filter, schema);

	/// <inheritdoc/>
	public bool Test(SeqExpression filter, StructuredEvent evt, StorageSchema schema) =>
		_inner.Test(filter, evt, schema);

	/// <inheritdoc/>
	public bool Test(Flare.PreparedPredicate filter, FlatEvent evt) => _inner.Test(filter, evt);

	/// <inheritdoc/>
	public SearchResult Search(
		int count,
		DateTimeRangeBounds bounds = default,
		SeqExpression filter = null,
		IndexExpression indexExpression = null,
		Key? startFrom = null,
		Key? startAfter = null,
		ulong? shortCircuitAfter = null,
		TraversalDirection direction = TraversalDirection.Backward,
		bool background = false,
		StorageSchema schema = StorageSchema.Stream,
		CancellationToken cancel = default) =>
		_inner.Search(
			count,
			bounds,
			filter,
			indexExpression,
			startFrom,
			startAfter,
			shortCircuitAfter,
			direction,
			background,
			schema,
			cancel);

	/// <inheritdoc/>
	public RetrievalStatistics EnumerateSearch(
		Func<StructuredEvent, bool, bool> action,
		DateTimeRangeBounds bounds = default,
		SeqExpression filter = null,
		IndexExpression indexExpression = null,
		Key? startFrom = null,
		Key? startAfter = null,
		TraversalDirection direction = TraversalDirection.Backward,
		bool background = false,
		bool progress = false,
		StorageSchema schema = StorageSchema.Stream,
		CancellationToken cancel = default) =>
		_inner.EnumerateSearch(
			action,
			bounds,
			filter,
			indexExpression,
			startFrom,
			startAfter,
			direction,
			background,
			progress,
			schema,
			cancel);

	/// <inheritdoc/>
	public void Delete(
		DateTimeRangeBounds bounds,
		SeqExpression filter,
		IndexExpression indexExpression,
		StorageSchema schema,
		CancellationToken cancel) =>
		_inner.Delete(bounds, filter, indexExpression, schema, cancel);

	/// <inheritdoc/>
	public ReclaimStorageResult ReclaimStorage(
		DateTimeRangeBounds bounds,
		SeqExpression filter,
		IndexExpression indexExpression,
		StorageSchema schema,
		CancellationToken cancel) =>
		_inner.ReclaimStorage(bounds, filter, indexExpression, schema, cancel);

	/// <inheritdoc/>
	public bool CoalesceNext(CancellationToken cancel) => _inner.CoalesceNext(cancel);

	/// <inheritdoc/>
	public void SynchronizeIndexes(
		IEnumerable<IndexDefinition> desiredIndexes,
		out Key[] failures,
		CancellationToken cancel) =>
		_inner.SynchronizeIndexes(desiredIndexes, out failures, cancel);

	/// <inheritdoc/>
	public bool WriteNextIndexSet(CancellationToken cancel) => _inner.WriteNextIndexSet(cancel);

	/// <inheritdoc/>
	public List<MetricDefinition> SearchMetricDefinitions(
		DateTimeRangeBounds bounds,
		SeqExpression filter,
		SeqExpression[] groups,
		int count,
		CancellationToken cancel) =>
		_inner.SearchMetricDefinitions(bounds, filter, groups, count, cancel);

	/// <inheritdoc/>
	public List<MetricDimension> SearchMetricDimensions(
		DateTimeRangeBounds bounds,
		SeqExpression filter,
		string metric,
		int count, 
		CancellationToken cancel) =>
		_inner.SearchMetricDimensions(bounds, filter, metric, count, cancel);

	/// <inheritdoc/>
	public List<object> SearchMetricDimensionValues(
		DateTimeRangeBounds bounds,
		SeqExpression filter,
		SeqExpression accessor,
		int count,
		CancellationToken cancel) =>
		_inner.SearchMetricDimensionValues(bounds, filter, accessor, count, cancel);
	}
