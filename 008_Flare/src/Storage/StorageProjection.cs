using System;
using Flare.Events;
using Flare.Native;
using Flare.Indexes.Expressions;

namespace Flare.Storage
{
    /// <summary>
    /// Describes the stream part of a soft-point-in-time projection query.
    /// </summary>
    public struct StorageProjection
    {
        /// <summary>
        /// Gets or sets the inclusive lower key bound to be used in the query. If this is `null` the
        /// the query starts from the first event in the stream.
        /// </summary>
        public Bound LowerKeyBound { get; set; }

        /// <summary>
        /// Gets or sets the inclusive upper key bound to be used in the query. If this is `null` the
        /// the query ends at the last event in the stream.
        /// </summary>
        public Bound UpperKeyBound { get; set; }

        /// <summary>
        /// Gets or sets the direction the query traverses the stream.
        /// </summary>
        public TraversalDirection Direction { get; set; }

        /// <summary>
        /// Gets or sets an optional expression applied before the projection predicate.
        /// </summary>
        public IndexExpression IndexExpression { get; set; }

        /// <summary>
        /// Gets or sets the optional predicate applied during projection.
        /// </summary>
        public ProjectionPredicate Predicate { get; set; }

        /// <summary>
        /// Gets or sets the columns to project.
        /// </summary>
        public ProjectionColumn[] Columns { get; set; }

        /// <summary>
        /// Gets or sets the time limit to satisfy the projection.
        /// </summary>
        public TimeSpan? PageTimeLimit { get; set; }

        /// <summary>
        /// Gets or sets the time limit to continue past the initial hit.
        /// </summary>
        public TimeSpan? PageTimeLimitAfterHit { get; set; }
    }
}
