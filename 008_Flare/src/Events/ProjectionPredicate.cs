using System;
using Flare.Expressions;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;

namespace Flare.Events
{
    /// <summary>
    /// The filter of a projection, carried to the engine as an expression and applied in memory
    /// through its compiled form.
    /// </summary>
    public class ProjectionPredicate : FilterPlanPredicate
    {
        public ProjectionPredicate(FlareExpression expression, CompiledFilterExpression compiled, Guid? equivalentExactId)
            : base(expression, compiled, equivalentExactId)
        {
        }
    }
}
