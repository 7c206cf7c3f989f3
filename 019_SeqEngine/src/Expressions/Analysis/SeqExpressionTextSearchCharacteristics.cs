/*
 * Reports whether an expression contains free-text terms and whether it contains property or
 * wildcard references. It walks the whole tree and sets a flag for each kind it meets. Analyze
 * uses a new instance each time, so both flags start false, and the int returned by every visit
 * carries no information.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis
{
    public class SeqExpressionTextSearchCharacteristics : SeqExpressionTransformer<int>
    {
        bool _containsTextExpressionTerms;
        bool _containsNonTextExpressionTerms;

        public static void Analyze(SeqExpression expression, out bool containsTextExpressionTerms, out bool containsNonTextExpressionTerms)
        {
            var analyzer = new SeqExpressionTextSearchCharacteristics();
            analyzer.Transform(expression);
            containsTextExpressionTerms = analyzer._containsTextExpressionTerms;
            containsNonTextExpressionTerms = analyzer._containsNonTextExpressionTerms;
        }

        protected override int Transform(SeqCallExpression call)
        {
            foreach (var o in call.Operands)
                Transform(o);

            return 0;
        }

        protected override int Transform(SeqConstantExpression constant)
        {
            return 0;
        }

        protected override int Transform(SeqPropertyExpression property)
        {
            // Property and wildcard references count as non-text terms. Constants, parameters and
            // variables set neither flag, so an expression made only of constants reports false
            // for both.
            _containsNonTextExpressionTerms = true;
            return 0;
        }

        protected override int Transform(SeqTextExpression text)
        {
            _containsTextExpressionTerms = true;
            return 0;
        }

        protected override int Transform(SeqLambdaExpression lambda)
        {
            // Only the lambda's body is visited, not its parameters.
            return Transform(lambda.Body);
        }

        protected override int Transform(SeqBlockExpression block)
        {
            // Binding values are visited before the body, whose result is returned only to satisfy
            // the signature.
            foreach (var binding in block.Bindings)
                Transform(binding.Value);

            return Transform(block.Body);
        }

        protected override int Transform(SeqParameterExpression parameter)
        {
            return 0;
        }

        protected override int Transform(SeqWildcardExpression wildcard)
        {
            _containsNonTextExpressionTerms = true;
            return 0;
        }

        protected override int Transform(SeqArrayExpression array)
        {
            foreach (var i in array.Elements)
                Transform(i);

            return 0;
        }

        protected override int Transform(SeqObjectExpression objx)
        {
            foreach (var i in objx.Members)
                Transform(i.Value);

            return 0;
        }

        protected override int Transform(SeqVariableExpression variable)
        {
            return 0;
        }
    }
}
