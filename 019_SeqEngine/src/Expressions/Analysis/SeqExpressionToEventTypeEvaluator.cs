/*
 * Replaces a case-sensitive, single-argument ToEventType call whose argument is a fixed type name
 * with a constant: the event-type hash of that name, converted to decimal. Everything else is
 * transformed normally.
 */
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Semantics;

namespace Seq.Engine.Expressions.Analysis
{
    class SeqExpressionToEventTypeEvaluator : SeqExpressionIdentityTransformer
    {
        public static SeqExpression Rewrite(SeqExpression actual)
        {
            return new SeqExpressionToEventTypeEvaluator().Transform(actual);
        }

        protected override SeqExpression Transform(SeqCallExpression lx)
        {
            if (!ExpressionLanguage.IsSameOperator(lx.OperatorName, "ToEventType") ||
                lx.IgnoreCase ||
                lx.Operands.Length != 1)
            {
                return base.Transform(lx);
            }

            string typeName;
            // Exact or insensitive text and string constants both supply the name.
            // Regular-expression text, other operand kinds, ignore-case calls and other arities
            // keep the call.
            if (lx.Operands[0] is SeqTextExpression t)
            {
                if (t.Matching == SeqTextMatching.RegularExpression ||
                    t.Matching == SeqTextMatching.RegularExpressionInsensitive)
                {
                    return base.Transform(lx);
                }

                typeName = t.Text;
            }
            else if (lx.Operands[0] is SeqConstantExpression c &&
                c.ConstantValue is string s)
            {
                typeName = s;
            }
            else
            {
                return base.Transform(lx);
            }

            return new SeqConstantExpression(
                (decimal)EventTypeHash.CalculateFrom(typeName));
        }
    }
}
