/*
 * AST node for a dotted property access that holds the property name and the receiver expression;
 * its text form joins the two with a dot, and equivalence compares both.
 */
using System;

#nullable enable
namespace Flare.Expressions.Ast
{
    /// <summary>
    /// An access to a subproperty on parents, if the parent has the particular property.
    /// </summary>
    internal class FlareSubpropertyExpression : FlareExpression
    {
        private readonly string _propertyName;
        private readonly FlareExpression _receiver;

        public FlareSubpropertyExpression(string propertyName, FlareExpression receiver)
        {
            _propertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
            _receiver = receiver;
        }
    
        public string PropertyName => _propertyName;

        public FlareExpression Receiver => _receiver;
    
        /// <summary>
        /// If the receiver is null, this prints only the dot and the name, for example ".Name".
        /// </summary>
        public override string ToString() => _receiver?.ToString() + "." + PropertyName;

        public override bool IsEquivalent(FlareExpression expr)
        {
            // Names must match exactly with an ordinal, case-sensitive comparison, and receivers
            // are compared recursively, so "a.B" and "a.b" are not equivalent.
            return expr is FlareSubpropertyExpression se
                   && se.PropertyName == this.PropertyName
                   && se.Receiver.IsEquivalent(this.Receiver);
        }
    }
}
