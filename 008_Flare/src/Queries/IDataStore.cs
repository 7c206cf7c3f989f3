/*
 * Declares the event store's text-driven operations. They are a query that returns a QueryResult,
 * a paged filtered read with statistics, a filtered delete, a drain that returns an
 * IncrementalDeletionResult, and a cache reset. The filtering operations take nullable UTC range
 * bounds, an index expression and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Flare.Events;
using Flare.Indexes.Expressions;
using Flare.Queries.Deprecated;
using Flare.Queries.Executor;

namespace Flare.Queries
{
    /// <summary>
    /// Queries and filtered reads and deletes over the event store, with filters and queries
    /// given as text.
    /// </summary>
    public interface IDataStore
    {
        /// <summary>
        /// Only the query text, the token and the two range bounds are required; filter, index
        /// expression and variables default to null, and priority to Normal.
        /// </summary>
        QueryResult Query(
            string query,
            CancellationToken cancel,
            DateTime? rangeStartUtc,
            DateTime? rangeEndUtc,
            string filter = null,
            IndexExpression indexExpression = null,
            QueryExecutionPriority priority = QueryExecutionPriority.Normal,
            IReadOnlyDictionary<string, object> queryVariables = null);

        /// <summary>
        /// Any implementation that returns normally must assign statistics, because it is an out
        /// parameter.
        /// </summary>
        StructuredEvent[] GetFilter(
            int count,
            Guid? startAfter,
            Guid? startFrom,
            DateTime? rangeStartUtc,
            DateTime? rangeEndUtc,
            string filter,
            IndexExpression indexExpression,
            ulong? shortCircuitAfter,
            CancellationToken cancel,
            out EventRetrievalStatistics statistics);

        void DeleteFilter(DateTime? rangeStartUtc, DateTime? rangeEndUtc, string filter, IndexExpression indexExpr, CancellationToken cancel);

        IncrementalDeletionResult DrainFilter(DateTime? rangeStartUtc, DateTime? rangeEndUtc, string filter, IndexExpression indexExpr, CancellationToken cancel);

        void CleanCache();
    }
}
