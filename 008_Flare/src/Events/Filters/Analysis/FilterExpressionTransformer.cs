/*
 * Base for walks over filter expression trees that produce a TResult. The public Transform reads
 * the node's Type tag, casts the node to the matching class and calls the protected overload for
 * it; subclasses implement one overload per node kind and recurse by passing children back to
 * Transform(FilterExpression). A tag with no case raises a FlareException.
 */
using System;
namespace Flare.Events.Filters.Analysis
{
using Flare.Events.Filters.Expressions;
internal abstract class FilterExpressionTransformer<TResult>
{
	protected abstract TResult Transform(FilterCallExpression lx);
	protected abstract TResult Transform(FilterConstantExpression cx); // 1 - "x" - true - false
    protected abstract TResult Transform(FilterHashExpression hx); // #hashtag #tag
    protected abstract TResult Transform(FilterPropertyExpression px); // P1
	protected abstract TResult Transform(FilterSubpropertyExpression spx); // x.y
	protected abstract TResult Transform(FilterTextExpression tx); // Kwyjibo
	protected abstract TResult Transform(FilterLambdaExpression lmx); // x => x > 2
	protected abstract TResult Transform(FilterParameterExpression prx); // x
	protected abstract TResult Transform(FilterWildcardExpression wx); // _
	protected abstract TResult Transform(FilterArrayExpression ax);

	/// <summary>
	/// Calls whose argument already has a derived static type bind straight to the protected
	/// overloads, so only arguments typed as FilterExpression pass through this switch; a node
	/// whose tag disagrees with its class fails at the cast.
	/// </summary>
	public TResult Transform(FilterExpression expression)
	{
		switch (expression.Type)
		{
			case FilterExpressionType.Call: return Transform((FilterCallExpression)expression);
            case FilterExpressionType.Constant: return Transform((FilterConstantExpression)expression);
            case FilterExpressionType.Hash: return Transform((FilterHashExpression)expression);
            case FilterExpressionType.Subproperty: return Transform((FilterSubpropertyExpression)expression);
            case FilterExpressionType.Property: return Transform((FilterPropertyExpression)expression);
			case FilterExpressionType.Text: return Transform((FilterTextExpression)expression);
			case FilterExpressionType.Lambda: return Transform((FilterLambdaExpression)expression);
			case FilterExpressionType.Parameter: return Transform((FilterParameterExpression)expression);
			case FilterExpressionType.Wildcard: return Transform((FilterWildcardExpression)expression);
			case FilterExpressionType.Array: return Transform((FilterArrayExpression)expression);
			default: throw new FlareException(expression.Type + " is not a valid expression type");
		}
	}
}
}
