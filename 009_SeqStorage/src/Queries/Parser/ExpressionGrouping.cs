/*
 * Wraps one expression value as a group by grouping, rejecting null at construction and rendering
 * as the value's own text.
 */
using System;

namespace Seq.Storage.Queries.Parser
{
    class ExpressionGrouping : Grouping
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
