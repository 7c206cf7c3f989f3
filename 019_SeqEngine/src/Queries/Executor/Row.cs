/*
 * An immutable row of values with optional child rows; HasValues is false for a default Row.
 */
namespace Seq.Engine.Queries.Executor;

readonly struct Row
{
    public bool HasValues => Values != null;

    public object[] Values { get; }
    public Row[] Children { get; }

    public Row(object[] values, Row[]? children = null)
    {
        Values = values;
        Children = children;
    }
}
