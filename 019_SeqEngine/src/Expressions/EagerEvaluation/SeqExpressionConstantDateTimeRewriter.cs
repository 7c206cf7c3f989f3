using System.Globalization;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.EagerEvaluation;

/// <summary>
/// Evaluates <c>DateTime('...')</c> calls over constant text ahead of time, replacing them with
/// the timestamp's ticks, so that range constraints and the native query see a plain number.
/// Text that does not parse is left for the runtime to report.
/// </summary>
class SeqExpressionConstantDateTimeRewriter : SeqExpressionIdentityTransformer
{
    public static SeqExpression Rewrite(SeqExpression expression)
    {
        return new SeqExpressionConstantDateTimeRewriter().Transform(expression);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        if (lx.Operands is [SeqConstantExpression { ConstantValue: string dateTimeText }] &&
            ExpressionLanguage.IsSameOperator(lx.OperatorName, ExpressionLanguage.OpDateTime) &&
            DateTime.TryParse(dateTimeText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dateTime))
        {
            return new SeqConstantExpression((decimal)dateTime.Ticks);
        }

        return base.Transform(lx);
    }
}
