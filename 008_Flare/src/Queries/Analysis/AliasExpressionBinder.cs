/*
 * Rewrites an expression tree so that each property reference whose printed form is in the alias
 * set becomes an ElementAt call that reads that alias from the aliases property. Every other node
 * is rebuilt unchanged by the identity transformer.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// Rewrites property-only expressions into alias reads.
    /// </summary>
    internal class AliasExpressionBinder: FlareExpressionIdentityTransformer
    {
        public static FlareExpression Bind(FlareExpression expression, HashSet<string> aliases)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (aliases == null)
                throw new ArgumentNullException(nameof(aliases));
            return new AliasExpressionBinder(aliases).Transform(expression);
        }

        private readonly HashSet<string> _aliases;

        AliasExpressionBinder(HashSet<string> aliases)
        {
            _aliases = aliases;
        }

        protected override FlareExpression Transform(FlarePropertyExpression px)
        {
            // The set is matched against DumpFormat, the printed form of the property, so alias
            // names must be stored in that same form.
            if (_aliases.Contains(px.DumpFormat))
                return BindingFor(px.DumpFormat);
            return base.Transform(px);
        }

        /// <summary>
        /// Builds ElementAt(aliases, "name"). The false first argument is the ignore-case flag, so
        /// the call is case-sensitive.
        /// </summary>
        static FlareExpression BindingFor(string propertyName)
        {
            return new FlareCallExpression(false, "ElementAt",
                new[] { ExpressionFragmentCompiler.AliasesProperty, new FlareConstantExpression(propertyName) });
        }
    }
}
