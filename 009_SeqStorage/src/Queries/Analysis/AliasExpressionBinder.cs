/*
 * Rewrites a filter expression so that each property reference whose text is in the given alias
 * set becomes a subproperty access on ExpressionFragmentCompiler.AliasesProperty. All other nodes
 * go through the identity transformer unchanged.
 */
using System;
using System.Collections.Generic;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Queries.Compilation;

namespace Seq.Storage.Queries.Analysis
{
    class AliasExpressionBinder : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Bind(FilterExpression expression, HashSet<string> aliases)
        {
            if (expression == null)
                throw new ArgumentNullException("expression");
            if (aliases == null)
                throw new ArgumentNullException("aliases");

            var tf = new AliasExpressionBinder(aliases);
            return tf.Transform(expression);
        }

        private AliasExpressionBinder(HashSet<string> aliases)
        {
            _aliases = aliases;
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            // The match uses the property's ToString form and the set's own comparer.
            if (_aliases.Contains(px.ToString()))
            {
                return BindingFor(px.ToString());
            }
            return base.Transform(px);
        }

        private static FilterExpression BindingFor(string propertyName)
        {
            // The alias name becomes the subproperty name, and the shared aliases property becomes
            // its receiver.
            return new FilterSubpropertyExpression(propertyName, ExpressionFragmentCompiler.AliasesProperty);
        }

        readonly HashSet<string> _aliases;
    }
}
