/*
 * A named operator or function applied to an ordered array of operands, printed back in
 * function-call form.
 */
namespace Seq.Storage.Filters.Expressions
{
    using System;
    using System.Linq;

    class FilterCallExpression : FilterExpression
    {
        readonly string _operatorName;
        readonly FilterExpression[] _operands;

        public FilterCallExpression(string operatorName, params FilterExpression[] operands)
        {
            if (operatorName == null) throw new ArgumentNullException(nameof(operatorName));
            if (operands == null) throw new ArgumentNullException(nameof(operands));
            _operatorName = operatorName;
            // The array is kept as passed, not copied, so later changes the caller makes to it
            // show through Operands.
            _operands = operands;
        }

        public string OperatorName { get { return _operatorName; } }
        public FilterExpression[] Operands { get { return _operands; } }

        public override string ToString()
        {
            // A two-operand ElementAt prints in indexer form, such as Items[0], matching the
            // parser's bracket accessor.
            if (FilterLanguage.IsSameOperator(OperatorName, "ElementAt") && Operands.Length == 2)
                return Operands[0] + "[" + Operands[1] + "]";

            return OperatorName + "(" + string.Join(",", Operands.Select(o => o.ToString())) + ")";
        }
    }
}
