/*
 * Holds a row of values with optional child rows; a default Row has null values, so HasValues is
 * false.
 */
namespace Flare.Queries.Executor;

internal struct Row {
    public Row(object?[] values, Row[]? children = null) {
        Values = values;
        Children = children;
    }

    public bool HasValues => Values != null;
    public object?[]? Values { get; }

    public Row[]? Children { get; }
}
