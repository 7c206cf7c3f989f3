/*
 * A select-list entry: a required expression plus an optional label.
 */
using System;

namespace Seq.Storage.Queries.Parser
{
    class Column
    {
        public Column(ExpressionValue value, string label = null)
        {
            if (value == null) throw new ArgumentNullException("value");

            Value = value;
            Label = label;
        }

        public ExpressionValue Value { get; }

        public string Label { get; }

        public override string ToString()
        {
            var result = Value.ToString();
            // Example: with expression text count(*) and label total, ToString gives "count(*) as
            // total".
            if (Label != null)
                result += " as " + Label;

            return result;
        }
    }
}
