/*
 * A group-by entry that wraps one non-null expression value and prints exactly as that expression
 * does.
 */
using System;

namespace Flare.Queries.Parser
{
    internal class ExpressionGrouping : Grouping
    {
        public ExpressionValue Value { get; set; }

        public ExpressionGrouping(ExpressionValue value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            Value = value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
