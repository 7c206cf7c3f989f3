/*
 * Represents one select-list column: a required expression and an optional label, which DumpFormat
 * appends as " as label" after the expression's own dump text.
 */
using Flare.Expressions.Ast;
using System;

namespace Flare.Queries.Ast
{
    public class Column
    {
        public FlareExpression Value { get; }
        public string Label { get; }

        public Column(FlareExpression value, string label = null)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            Label = label;
        }

        public string DumpFormat
        {
            get
            {
                var result = Value.DumpFormat;

                if (Label != null)
                    result += " as " + Label;

                return result;
            }
        }
    }
}
