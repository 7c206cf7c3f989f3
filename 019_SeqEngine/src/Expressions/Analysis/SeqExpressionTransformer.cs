/*
 * Base visitor for expression trees. The public Transform picks the overload that matches a node's
 * runtime type, and each subclass supplies one overload per node kind, returning its own result
 * type.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis
{
    public abstract class SeqExpressionTransformer<TResult>
    {
        protected abstract TResult Transform(SeqCallExpression call);
        protected abstract TResult Transform(SeqConstantExpression constant);
        protected abstract TResult Transform(SeqPropertyExpression property);
        protected abstract TResult Transform(SeqTextExpression text);
        protected abstract TResult Transform(SeqLambdaExpression lambda);
        protected abstract TResult Transform(SeqBlockExpression block);
        protected abstract TResult Transform(SeqParameterExpression parameter);
        protected abstract TResult Transform(SeqWildcardExpression wildcard);
        protected abstract TResult Transform(SeqArrayExpression array);
        protected abstract TResult Transform(SeqObjectExpression objx);
        protected abstract TResult Transform(SeqVariableExpression variable);

        public virtual TResult Transform(SeqExpression expression)
        {
            // This switch is the one place node kinds are mapped to overloads, so a new node type
            // needs both an arm here and an abstract overload above. An unknown type throws
            // SeqUserException naming the type. A null expression reaches the last arm, where
            // GetType throws NullReferenceException.
            return expression switch
                {
                    SeqCallExpression call => Transform(call),
                    SeqConstantExpression constant => Transform(constant),
                    SeqPropertyExpression property => Transform(property),
                    SeqTextExpression text => Transform(text),
                    SeqLambdaExpression lambda => Transform(lambda),
                    SeqBlockExpression block => Transform(block),
                    SeqParameterExpression parameter => Transform(parameter),
                    SeqWildcardExpression wildcard => Transform(wildcard),
                    SeqArrayExpression array => Transform(array),
                    SeqObjectExpression objx => Transform(objx),
                    SeqVariableExpression variable => Transform(variable),
                    _ => throw new SeqUserException(expression.GetType() + " is not a recognized expression type.")
                };
        }
    }
}
