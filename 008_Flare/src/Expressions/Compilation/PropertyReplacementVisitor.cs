using System;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Compilation
{
    /// <summary>
    /// Replaces references to a user property (not a built-in of the same name) with an
    /// expression.
    /// </summary>
    internal class PropertyReplacementVisitor : FlareExpressionIdentityTransformer
    {
        private readonly string _propertyName;
        private readonly FlareExpression _replacement;

        public PropertyReplacementVisitor(string propertyName, FlareExpression replacement)
        {
            _propertyName = propertyName;
            _replacement = replacement ?? throw new ArgumentNullException(nameof(replacement));
        }

        protected override FlareExpression Transform(FlarePropertyExpression px) =>
            px.PropertyName == _propertyName && !px.IsBuiltIn ? _replacement : base.Transform(px);
    }
}
