/*
 * Wraps one result row's column values, which may be a buffer shared across rows.
 */
namespace Seq.Engine.Events;

public readonly struct QueryRow
{
    public object?[] ColumnValues { get; }

    public QueryRow(object?[] columnValues)
    {
        ColumnValues = columnValues;
    }
}
