/*
 * Delegate shapes for compiled filter expressions, evaluated against an event, a name-keyed
 * dictionary, or an array of lifted results.
 */
using System.Collections.Generic;

namespace Flare.Events.Filters.Compilation
{
    public delegate object? CompiledFilterExpression(StructuredEvent context);

    public delegate object? CompiledLiftedFilterExpression(StructuredEvent context);

    public delegate object? CompiledPureExpression(IReadOnlyDictionary<string, object> context);

    public delegate object? CompiledPureUnaryExpression(object?[] liftedResults);
}
