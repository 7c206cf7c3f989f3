/*
 * Defines the contract for event storage. It covers queries, filter tests, searches, deletion,
 * storage reclamation, index upkeep and metric lookups. Most members take time bounds, an optional
 * SeqExpression filter, an optional index expression, a storage schema and a cancellation token.
 * PreparePredicate yields the Flare.PreparedPredicate taken by the flat-event Test overload, so a
 * filter must be prepared before that overload can be used. Search returns a batch capped by
 * count, while EnumerateSearch passes each event to a callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Flare;
using Seq.Engine.Events;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Flat;
using Seq.Engine.Indexes;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Structured;
using Seq.Engine.Time;

namespace Seq.Engine.Queries
{
	public interface IDataStore
	{
		/// <summary>
		/// Explain use is opt-in. It stays off unless allowExplain is passed as true.
		/// </summary>
		QueryResult Query(
			string query,
			DateTimeRangeBounds bounds = default(DateTimeRangeBounds),
			SeqExpression filter = null,
			IndexExpression indexExpression = null,
			IReadOnlyDictionary<string, object> queryVariables = null,
			bool allowExplain = false,
			CancellationToken cancel = default(CancellationToken));

		/// <summary>
		/// Prepares a filter expression for evaluation against flat events.
		/// </summary>
		Flare.PreparedPredicate PreparePredicate(SeqExpression filter, StorageSchema schema = StorageSchema.Stream);

		/// <summary>
		/// Evaluate a structured event against a filter expression (for example a rule expression).
		/// </summary>
		bool Test(SeqExpression filter, StructuredEvent evt, StorageSchema schema = StorageSchema.Stream);

		/// <summary>
		/// Evaluate a flat event against a prepared filter (for example a rule expression).
		/// </summary>
		bool Test(Flare.PreparedPredicate filter, FlatEvent evt);

		/// <summary>
		/// The start position can be given as an inclusive startFrom key or a startAfter key.
		/// Traversal defaults to Backward.
		/// </summary>
		SearchResult Search(
			int count,
			DateTimeRangeBounds bounds = default(DateTimeRangeBounds),
			SeqExpression filter = null,
			IndexExpression indexExpression = null,
			Key? startFrom = null,
			Key? startAfter = null,
			ulong? shortCircuitAfter = null,
			TraversalDirection direction = TraversalDirection.Backward,
			bool background = false,
			StorageSchema schema = StorageSchema.Stream,
			CancellationToken cancel = default(CancellationToken));

		/// <summary>
		/// This is the callback counterpart of Search. It takes no count or shortCircuitAfter. It
		/// returns only retrieval statistics.
		/// </summary>
		RetrievalStatistics EnumerateSearch(
			Func<StructuredEvent, bool, bool> action,
			DateTimeRangeBounds bounds = default(DateTimeRangeBounds),
			SeqExpression filter = null,
			IndexExpression indexExpression = null,
			Key? startFrom = null,
			Key? startAfter = null,
			TraversalDirection direction = TraversalDirection.Backward,
			bool background = false,
			bool progress = false,
			StorageSchema schema = StorageSchema.Stream,
			CancellationToken cancel = default);

		/// <summary>
		/// Unlike the search members, Delete and ReclaimStorage give every parameter without
		/// defaults.
		/// </summary>
		void Delete(DateTimeRangeBounds bounds, SeqExpression filter, IndexExpression indexExpression, StorageSchema schema, CancellationToken cancel);

		ReclaimStorageResult ReclaimStorage(DateTimeRangeBounds bounds, SeqExpression filter, IndexExpression indexExpression, StorageSchema schema, CancellationToken cancel);

		bool CoalesceNext(CancellationToken cancel);

		/// <summary>
		/// Keys that could not be synchronized come back through the failures out parameter.
		/// </summary>
		void SynchronizeIndexes(IEnumerable<IndexDefinition> desiredIndexes, out Key[] failures, CancellationToken cancel);

		bool WriteNextIndexSet(CancellationToken cancel);

		/// <summary>
		/// Each metric lookup caps its result list at count.
		/// </summary>
		List<MetricDefinition> SearchMetricDefinitions(DateTimeRangeBounds bounds, SeqExpression filter, SeqExpression[] groups, int count, CancellationToken cancel);

		List<MetricDimension> SearchMetricDimensions(DateTimeRangeBounds bounds, SeqExpression filter, string metric, int count, CancellationToken cancel);

		List<object> SearchMetricDimensionValues(DateTimeRangeBounds bounds, SeqExpression filter, SeqExpression accessor, int count, CancellationToken cancel);
	}
}
