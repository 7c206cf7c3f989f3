/*
 * Reduces a filter to a looser one built only from hash tests, binary And and Or, and Not of a
 * single hash, which is true for every event the original accepts. Any part it cannot express
 * becomes FallThroughTrueMarker, meaning "may match anything". And discards such a side, while Or
 * is absorbed by it. A marker at the root means no hash predicate exists.
 */
namespace Seq.Storage.Filters.Optimization
{
    using Seq.Storage.Filters.Analysis;
    using Seq.Storage.Filters.Expressions;

    class SupersetSimplifier : FilterExpressionTransformer<FilterExpression>
    {
        /// <summary>
        /// The marker is identified by reference, so a separately built true constant is not
        /// treated as the marker.
        /// </summary>
        public static readonly FilterExpression FallThroughTrueMarker = new FilterConstantExpression(true, null);

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (lx.Operands.Length == 2)
            {
                switch (lx.OperatorName.ToLowerInvariant())
                {
                    case "and":
                    {
                        // Either side of a conjunction alone is already a superset of it, so an
                        // unknown side can be dropped.
                        var leftSuperset = Transform(lx.Operands[0]);
                        var rightSuperset = Transform(lx.Operands[1]);
                        if (leftSuperset == FallThroughTrueMarker && rightSuperset == FallThroughTrueMarker)
                        {
                            return FallThroughTrueMarker;
                        }
                        if (leftSuperset == FallThroughTrueMarker)
                        {
                            return rightSuperset;
                        }
                        if (rightSuperset == FallThroughTrueMarker)
                        {
                            return leftSuperset;
                        }
                        // Example: And(hash a, a property comparison) becomes hash a, while
                        // And(hash a, hash b) stays a conjunction of both.
                        return new FilterCallExpression("And", new[] {leftSuperset, rightSuperset});
                    }
                    case "or":
                    {
                        var leftSuperset = Transform(lx.Operands[0]);
                        var rightSuperset = Transform(lx.Operands[1]);
                        // A disjunction with an unknown side can match anything, so Or(hash a, a
                        // property comparison) becomes the marker.
                        if (leftSuperset == FallThroughTrueMarker || rightSuperset == FallThroughTrueMarker)
                        {
                            return FallThroughTrueMarker;
                        }
                        return new FilterCallExpression("Or", new[] { leftSuperset, rightSuperset });
                    }
                }

                // Any other two-operand operator, such as a comparison, is unknown.
                return FallThroughTrueMarker;
            }
            if (lx.Operands.Length == 1 && lx.OperatorName.ToLowerInvariant() == "not")
            {
                // Only negation of a direct hash is kept, as the original node. Not around
                // anything else, including And or Or, becomes the marker, because negating a
                // superset does not yield a superset.
                if (lx.Operands[0] is FilterHashExpression)
                {
                    return lx;
                }
            }

            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterConstantExpression cx)
        {
            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterHashExpression hx)
        {
            return hx;
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterSubpropertyExpression spx)
        {
            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterLambdaExpression lmx)
        {
            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterParameterExpression prx)
        {
            return FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterWildcardExpression wx)
        {
            return FallThroughTrueMarker;
        }
    }
}
