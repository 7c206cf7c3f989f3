/*
 * A labelled row of values, optionally with child rows that form a tree. Nothing is validated, and
 * Children is null when omitted.
 */
namespace Seq.Storage.Queries.Executor
{
    class Row
    {
        public string[] Labels { get; }
        public object[] Values { get; }
        public Row[] Children { get; }

        public Row(string[] labels, object[] values, Row[] children = null)
        {
            Labels = labels;
            Values = values;
            Children = children;
        }
    }
}
