/*
 * Holds one order-by term of a parsed query (a required expression, an optional sort direction and
 * a case-insensitivity flag) and renders it back to query text.
 */
using System;
using Flare.Expressions.Ast;

namespace Flare.Queries.Ast
{
    public class Ordering
    {
        public FlareExpression Value { get; }
        public OrderingDirection? Direction { get; }
        public bool IgnoreCase { get; }

        public Ordering(FlareExpression value, OrderingDirection? direction, bool ignoreCase)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            Direction = direction;
            IgnoreCase = ignoreCase;
        }

        public string DumpFormat
        {
            get
            {
                string x = Value.DumpFormat;

                if (IgnoreCase)
                {
                    // Example: value `name` with IgnoreCase set and Ascending renders as `(name)
                    // ci asc`; with no direction, the suffix is left off.
                    x = "(" + x + ") ci";
                }

                if (Direction.HasValue)
                {
                    x = x + (Direction.GetValueOrDefault() == OrderingDirection.Ascending ? " asc" : " desc");
                }

                return x;
            }
        }
    }
}
