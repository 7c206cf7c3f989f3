using Flare.Expressions.Formatting;

namespace Flare.Expressions.Ast
{
    /// <summary>
    /// A node of a parsed filter or query expression.
    /// </summary>
    public abstract class FlareExpression
    {
        /// <summary>
        /// The expression written out in the query language.
        /// </summary>
        public string DumpFormat => FlareExpressionFormatter.Format(this);

        public override string ToString() => DumpFormat;

        /// <summary>
        /// True when <paramref name="expr"/> is the same expression, node for node.
        /// </summary>
        public abstract bool IsEquivalent(FlareExpression expr);

        protected static bool AreEquivalent(FlareExpression[] lhs, FlareExpression[] rhs)
        {
            if (lhs.Length != rhs.Length)
                return false;
            for (var i = 0; i < lhs.Length; ++i)
                if (!lhs[i].IsEquivalent(rhs[i]))
                    return false;
            return true;
        }
    }
}
