/*
 * Turns filter expressions into delegates of three kinds. Each compile method runs the expression
 * through a fixed sequence of rewriting passes, logs the before and after at debug level and
 * compiles the result once with FilterExpressionCompiler. It then wraps the delegate so that an
 * Undefined result comes back as null. CompileAndLift evaluates against the context the delegate
 * is called with, CompilePureUnaryExpression exposes an array of results as properties named
 * .rslt0, .rslt1 and so on, and CompilePureExpression exposes alias values as a single .aliases
 * property. ResultModificationProperty and AliasesProperty build the matching property reads for
 * use inside those expressions.
 */
using System.Runtime.CompilerServices;
using Flare.Events;
using Flare.Events.Filters;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Compilation;
using Flare.Events.Filters.Costing;
using Flare.Events.Filters.EagerEvaluation;
using Flare.Events.Filters.Expressions;
using Flare.Events.MemoryEncoding;
using Flare.Queries.Parser;
using Serilog;

namespace Flare.Queries.Compilation
{
    /// <summary>
    /// Provides routines for modifying and joining sets of filter expression fragments together.
    /// </summary>
    internal static class ExpressionFragmentCompiler
    {
        /// <summary>
        /// The property name used when a modification expression produces a vector result.
        /// </summary>
        public static string ResultModificationPropertyName(int index) => $".rslt{index}";

        /// <summary>
        /// Used both by AliasesProperty and by AliasesPropertySchema, so the property read and the
        /// key it reads always share one name.
        /// </summary>
        private const string AliasesPropertyName = ".aliases";

        /// <summary>
        /// Pre-built schemas for one to three results, so these common small cases allocate no
        /// schema on each evaluation.
        /// </summary>
        private static readonly PropertySchema ResultModificationPropertySchema1 =
            new PropertySchema(new[] { ResultModificationPropertyName(0) });

        private static readonly PropertySchema ResultModificationPropertySchema2 = new PropertySchema(new[]
        {
            ResultModificationPropertyName(0), ResultModificationPropertyName(1)
        });

        private static readonly PropertySchema ResultModificationPropertySchema3 = new PropertySchema(new[]
        {
            ResultModificationPropertyName(0), ResultModificationPropertyName(1), ResultModificationPropertyName(2)
        });

        /// <summary>
        /// Produces an efficient property-access instruction sequence for access to a modification property.
        /// </summary>
        /// <remarks>
        /// This is a pure function, subsequent calls will return structurally identical results for all fields.
        /// </remarks>
        /// <param name="index">The index of the property.</param>
        /// <returns>The produced expression.</returns>
        public static FilterExpression ResultModificationProperty(int index)
        {
            // For index 2 this reads .rslt2, which under CompilePureUnaryExpression is results[2],
            // because the schema keys are laid out in index order.
            return new FilterPropertyExpression(ResultModificationPropertyName(index), isImplicit: false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static PropertySchema ResultModificationPropertySchema(int propertyCount)
        {
            if (propertyCount == 1)
                return ResultModificationPropertySchema1;
            if (propertyCount == 2)
                return ResultModificationPropertySchema2;
            if (propertyCount == 3)
                return ResultModificationPropertySchema3;

            // Four or more results get a new schema on every call; for example, 4 gives the keys
            // .rslt0 through .rslt3, and 0 gives an empty schema.
            var keys = new string[propertyCount];
            for (int i = 0; i < propertyCount; ++i)
            {
                keys[i] = ResultModificationPropertyName(i);
            }

            return new PropertySchema(keys);
        }

        /// <summary>
        /// Compiles a lifted expression.
        /// </summary>
        /// <param name="expression">The expression to be compiled.</param>
        /// <returns>The compiled expression.</returns>
        public static CompiledLiftedFilterExpression CompileAndLift(FilterExpression expression)
        {
            // The passes run in this order, each taking the previous pass's output. Of the three
            // compile methods here, only this one also runs the event-type and properties-object
            // rewrites.
            FilterExpression unlowered = expression;
            unlowered = FilterExpressionConstantArrayEvaluator.Evaluate(unlowered);
            unlowered = FilterExpressionNotInRewriter.Rewrite(unlowered);
            unlowered = FilterExpressionToEventTypeEvaluator.Evaluate(unlowered);
            unlowered = FilterExpressionEventTypeComparison.Rewrite(unlowered);
            unlowered = FilterExpressionPropertiesObjectAccessors.Rewrite(unlowered);
            unlowered = FilterExpressionWildcardComprehension.Expand(unlowered);
            unlowered = FilterExpressionSqlLikeTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionSqlIsTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionConstantSimplifier.Simplify(unlowered);
            unlowered = FilterExpressionTextMatchingTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionCostReordering.Reorder(unlowered);
            
            Log.Debug("{Initial} transformed to {Actual} (Lifted)", expression, unlowered);

            // Compilation happens once, here; the returned delegate only evaluates the expression
            // and lifts the result.
            CompiledFilterExpression compiled = FilterExpressionCompiler.Compile(unlowered);
            // Each call evaluates the compiled expression against the given context and maps
            // Undefined to null.
            return new CompiledLiftedFilterExpression(ctx =>
            {
                object lowered = compiled(ctx);
                return Lift(lowered);
            });
        }

        /// <summary>
        /// Compiles a pure, unary-argument expression.
        /// </summary>
        /// <param name="modification">The expression to be compiled.</param>
        /// <returns>The compiled expression.</returns>
        public static CompiledPureUnaryExpression CompilePureUnaryExpression(FilterExpression modification)
        {
            // Runs the same rewrites as CompileAndLift minus the event-type and properties-object
            // passes, with cost reordering placed before text matching.
            FilterExpression unlowered = modification;
            unlowered = FilterExpressionConstantArrayEvaluator.Evaluate(unlowered);
            unlowered = FilterExpressionNotInRewriter.Rewrite(unlowered);
            unlowered = FilterExpressionWildcardComprehension.Expand(unlowered);
            unlowered = FilterExpressionSqlLikeTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionSqlIsTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionConstantSimplifier.Simplify(unlowered);
            unlowered = FilterExpressionCostReordering.Reorder(unlowered);
            unlowered = FilterExpressionTextMatchingTransformer.Rewrite(unlowered);
            
            Log.Debug("{Initial} transformed to {Actual} (Pure Unary)", modification, unlowered);

            CompiledFilterExpression compiled = FilterExpressionCompiler.Compile(unlowered);
            // On each call the results array becomes an event whose properties are .rslt0 to
            // .rslt(n-1). The array is wrapped rather than copied; for example, a length-2 array
            // uses the cached two-key schema.
            return new CompiledPureUnaryExpression(results =>
            {
                var evtCtx = StructuredEvent.WithProperties(
                    new SchematicProperties(ResultModificationPropertySchema(results.Length), results));
                object lowered = compiled(evtCtx);
                return Lift(lowered);
            });
        }
        
        /// <summary>
        /// Compiles a pure expression.
        /// </summary>
        /// <param name="expression">The expression to be compiled.</param>
        /// <returns>The compiled expression.</returns>
        public static CompiledPureExpression CompilePureExpression(FilterExpression expression)
        {
            // Uses the same pass list and order as CompilePureUnaryExpression.
            FilterExpression unlowered = expression;
            unlowered = FilterExpressionConstantArrayEvaluator.Evaluate(unlowered);
            unlowered = FilterExpressionNotInRewriter.Rewrite(unlowered);
            unlowered = FilterExpressionWildcardComprehension.Expand(unlowered);
            unlowered = FilterExpressionSqlLikeTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionSqlIsTransformer.Rewrite(unlowered);
            unlowered = FilterExpressionConstantSimplifier.Simplify(unlowered);
            unlowered = FilterExpressionCostReordering.Reorder(unlowered);
            unlowered = FilterExpressionTextMatchingTransformer.Rewrite(unlowered);
            
            Log.Debug("{Initial} transformed to {Actual} (Pure)", expression, unlowered);

            CompiledFilterExpression compiled = FilterExpressionCompiler.Compile(unlowered);
            // The whole aliasValues object is stored as the single value of .aliases, and an
            // expression reads it through AliasesProperty.
            return new CompiledPureExpression(aliasValues =>
            {
                var evtCtx = StructuredEvent.WithProperties(new SchematicProperties(AliasesPropertySchema, new object[] {aliasValues}));
                object lowered = compiled(evtCtx);
                return Lift(lowered);
            });
        }
        
        /// <summary>
        /// Produces an efficient property-access instruction sequence for access to the .aliases property.
        /// </summary>
        /// <remarks>
        /// This is a pure function, subsequent calls will return structurally identical results for all fields.
        /// </remarks>
        public static FilterExpression AliasesProperty { get; } = new FilterPropertyExpression(AliasesPropertyName, isImplicit: false);

        /// <summary>
        /// A one-key schema shared by every CompilePureExpression evaluation, keyed by the same
        /// name that AliasesProperty reads.
        /// </summary>
        private static readonly PropertySchema AliasesPropertySchema =
            new PropertySchema(new[] {AliasesPropertyName});

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static object? Lift(object lowered)
        {
            // Results of type Undefined are returned as null, so callers of the compiled delegates
            // never see Undefined; every other value passes through unchanged.
            if (lowered is Undefined)
            {
                return null;
            }
            
            return lowered;
        }
    }
}
