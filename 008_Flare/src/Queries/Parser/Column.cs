/*
 * Holds one select-list entry, a required expression value with an optional label. It prints the
 * value's text, followed by " as label" only when a label was given.
 */
using System;

namespace Flare.Queries.Parser
{
    internal class Column
    {
        public ExpressionValue Value { get; }

        public string Label { get; }

        public Column(ExpressionValue value, string label = null)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            Value = value;
            Label = label;
        }

        public override string ToString()
        {
            string result = Value.ToString();
            if (Label != null)
                result += " as " + Label;
            return result;
        }
    }
}
