using System.Linq;
using System.Text.RegularExpressions;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis.Matching
{
    /// <summary>
    /// A call whose second operand is a /regular expression/ becomes the runtime pattern form of
    /// the operator, taking a compiled regex; otherwise the `ci` modifier selects the
    /// case-insensitive runtime form.
    /// </summary>
    internal class PatternMatchCallRewriter : CallCaseModificationRewriter
    {
        private readonly bool _wholeMatch;

        /// <param name="wholeMatch">True when the pattern must match the whole string, as for
        /// equality.</param>
        public PatternMatchCallRewriter(bool wholeMatch = false)
        {
            _wholeMatch = wholeMatch;
        }

        public override FlareExpression Rewrite(FlareCallExpression lx, FlareExpressionTextMatchingTransformer rewriteArm, bool modifyToCI)
        {
            // Insensitive "text" operands make the comparison case-insensitive, as `ci` does.
            modifyToCI |= lx.Operands.Any(o => o is FlareTextExpression { Matching: FlareTextMatching.Insensitive });

            if (lx.Operands.Length != 2 ||
                lx.Operands[1] is not FlareTextExpression { Matching: FlareTextMatching.RegularExpression or FlareTextMatching.RegularExpressionInsensitive } tx)
                return base.Rewrite(lx, rewriteArm, modifyToCI);

            var options = RegexOptions.Compiled | RegexOptions.CultureInvariant;
            if (modifyToCI || tx.Matching == FlareTextMatching.RegularExpressionInsensitive)
                options |= RegexOptions.IgnoreCase;

            var pattern = _wholeMatch ? "^(?:" + tx.Text + ")$" : tx.Text;
            return new FlareCallExpression(
                ExpressionLanguage.ToRuntimePattern(lx.OperatorName),
                rewriteArm.Transform(lx.Operands[0]),
                new FlareConstantExpression(new Regex(pattern, options)));
        }
    }
}
