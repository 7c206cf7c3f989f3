using System;
using Flare.Expressions.Runtime;

namespace Flare.Expressions.Ast
{
    /// <summary>
    /// A literal value; <see cref="Literal"/> keeps the text it was written as, when known.
    /// </summary>
    public class FlareConstantExpression : FlareExpression
    {
        public FlareConstantExpression(object? constantValue, string? literal = null)
        {
            if (constantValue is Undefined)
                throw new ArgumentException($"{nameof(Undefined)} is not a valid constant.");
            ConstantValue = constantValue;
            Literal = literal;
        }

        public object? ConstantValue { get; }
        public string? Literal { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareConstantExpression cx && Equals(cx.ConstantValue, ConstantValue);
    }
}
