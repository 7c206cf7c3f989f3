/*
 * The base of every filter syntax node. Transformers learn a node's kind from Type, which matches
 * the runtime class against each known subclass.
 */
namespace Seq.Storage.Filters.Expressions
{
    abstract class FilterExpression
    {
        /// <summary>
        /// The node kind that transformers dispatch on.
        /// </summary>
        public FilterExpressionType Type
        {
            get
            {
                // Cases are tested in order and the first match wins. A subclass of a listed class
                // therefore gets that class's kind, and any other class gets None. Nothing is
                // cached, so each read runs the switch again.
                switch (this)
                {
                    case FilterCallExpression _: return FilterExpressionType.Call;
                    case FilterConstantExpression _: return FilterExpressionType.Constant;
                    case FilterHashExpression _: return FilterExpressionType.Hash;
                    case FilterPropertyExpression _: return FilterExpressionType.Property;
                    case FilterSubpropertyExpression _: return FilterExpressionType.Subproperty;
                    case FilterTextExpression _: return FilterExpressionType.Text;
                    case FilterLambdaExpression _: return FilterExpressionType.Lambda;
                    case FilterParameterExpression _: return FilterExpressionType.Parameter;
                    case FilterWildcardExpression _: return FilterExpressionType.Wildcard;
                    default: return FilterExpressionType.None;
                }
            }
        }
    }
}
