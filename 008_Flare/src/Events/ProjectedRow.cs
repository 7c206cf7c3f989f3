using System;
using Flare.Storage;

namespace Flare.Events
{
    /// <summary>
    /// Describes a single event read by <see cref="IStorageQuery.Project"/>.
    /// </summary>
    public struct ProjectedRow
    {
        /// <summary>
        /// The event key.
        /// </summary>
        public Guid Key => StorageEvent.MakeKey(ArrivalOrder, UtcTimestamp);

        /// <summary>
        /// Gets a value that indicates whether the row has one or more requested
        /// column values.
        /// </summary>
        public bool HasValues => ColumnValues != null;

        /// <summary>
        /// Gets the UTC timestamp from the event key.
        /// </summary>
        public DateTime UtcTimestamp { get; }

        /// <summary>
        /// Gets the arrival order from the event key.
        /// </summary>
        public long ArrivalOrder { get; }

        /// <summary>
        /// Gets the projected column values.
        /// </summary>
        public object[] ColumnValues { get; }

        /// <summary>
        /// Creates a <see cref="ProjectedRow"/> from the given key fields and column values.
        /// </summary>
        /// <param name="utcTimestamp">The UTC timestamp from the event key.</param>
        /// <param name="arrivalOrder">The arrival order from the event key.</param>
        /// <param name="columnValues">The projected column values, or null.</param>
        public ProjectedRow(DateTime utcTimestamp, long arrivalOrder, object[] columnValues)
        {
            // The key is not stored. Key rebuilds it from this timestamp and the arrival order on
            // every read, so both must be the exact values taken from the event key, or the
            // derived key will differ.
            UtcTimestamp = utcTimestamp;
            ArrivalOrder = arrivalOrder;
            // Null means the row carries no column values. HasValues only tests for null, so an
            // empty array still reports true.
            ColumnValues = columnValues;
        }
    }
}
