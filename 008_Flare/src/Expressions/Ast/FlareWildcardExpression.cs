namespace Flare.Expressions.Ast
{
    /// <summary>
    /// <c>?</c> (some) or <c>*</c> (every) in an indexer, such as <c>Items[?] = 1</c>.
    /// </summary>
    public class FlareWildcardExpression : FlareExpression
    {
        public FlareWildcardExpression(FlareExpressionWildcard wildcard) => Wildcard = wildcard;

        public FlareExpressionWildcard Wildcard { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareWildcardExpression wx && wx.Wildcard == Wildcard;
    }
}
