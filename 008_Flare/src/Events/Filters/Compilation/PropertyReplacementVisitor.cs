/*
 * Rewrites a filter expression tree, putting a fixed replacement expression in place of each
 * non-built-in property with the given name. Everything else passes through the base identity
 * transform.
 */
using System;
using System.Linq.Expressions;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Compilation
{
    /// <summary>
    /// Replaces the top-level appearence of a property expression (in an expression tree)
    /// with an expression.
    /// </summary>
    class PropertyReplacementVisitor : FilterExpressionIdentityTransformer
    {
        readonly string _propertyName;
        readonly FilterExpression _replacement;

        public PropertyReplacementVisitor(string propertyName, FilterExpression replacement)
        {
            _propertyName = propertyName;
            _replacement = replacement ?? throw new ArgumentNullException(nameof(replacement));
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            // A built-in property with the same name is left in place.
            if (px.PropertyName == _propertyName && !px.IsBuiltIn)
                return _replacement;

            return base.Transform(px);
        }
    }
} 
