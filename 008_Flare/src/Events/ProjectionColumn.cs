/*
 * Pairs a projected column's expression with its compiled form; both are required and null throws.
 */
using System;
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;

namespace Flare.Events
{
    public readonly struct ProjectionColumn
    {
        public ProjectionColumn(FlareExpression value, CompiledLiftedFilterExpression compiledValue)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            CompiledValue = compiledValue ?? throw new ArgumentNullException(nameof(compiledValue));
        }

        public FlareExpression Value { get; }
        public CompiledLiftedFilterExpression CompiledValue { get; }
    }
}
