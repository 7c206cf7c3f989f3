using System;

namespace Flare.Events
{
    /// <summary>
    /// One projected event. With a shared column buffer, each row may reuse the same array; copy
    /// values before moving to the next row.
    /// </summary>
    public readonly struct QueryRow
    {
        public QueryRow(DateTime utcTimestamp, long arrivalOrder, object?[] columnValues)
        {
            UtcTimestamp = utcTimestamp;
            ArrivalOrder = arrivalOrder;
            ColumnValues = columnValues;
        }

        public DateTime UtcTimestamp { get; }
        public long ArrivalOrder { get; }
        public object?[] ColumnValues { get; }

        public Guid Key => Storage.StorageEvent.MakeKey(ArrivalOrder, UtcTimestamp);

        /// <summary>
        /// False for the default row, which stands for "no row".
        /// </summary>
        public bool HasValues => ColumnValues != null;
    }
}
