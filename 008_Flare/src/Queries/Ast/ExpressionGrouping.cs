/*
 * A group-by key built from a required expression, with a case-insensitivity flag and an optional
 * label. Its DumpFormat is joined into GroupByClause's dump text.
 */
using Flare.Expressions.Ast;
using System;

namespace Flare.Queries.Ast
{

    public class ExpressionGrouping : Grouping
    {
        public FlareExpression Value { get; }
        public bool IgnoreCase { get; }
        public string Label { get; }

        public ExpressionGrouping(FlareExpression value, bool ignoreCase, string label = null)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            IgnoreCase = ignoreCase;
            Label = label;
        }

        public override string DumpFormat
        {
            get
            {
                var result = Value.DumpFormat;

                // Case-insensitive keys are wrapped before the label is added, so an expression
                // dumping as x with label k gives "(x) ci as k".
                if (IgnoreCase)
                    result = "(" + result + ") ci";

                if (Label != null)
                    result += " as " + Label;

                return result;
            }
        }
    }
}
