using System;

namespace Flare.Expressions.Ast
{
    /// <summary>
    /// An event property, or a built-in such as <c>@Timestamp</c> when <see cref="IsBuiltIn"/>.
    /// </summary>
    public class FlarePropertyExpression : FlareExpression
    {
        public FlarePropertyExpression(string propertyName, bool isBuiltIn = false)
        {
            PropertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
            IsBuiltIn = isBuiltIn;
        }

        public string PropertyName { get; }
        public bool IsBuiltIn { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlarePropertyExpression px && px.PropertyName == PropertyName && px.IsBuiltIn == IsBuiltIn;
    }
}
