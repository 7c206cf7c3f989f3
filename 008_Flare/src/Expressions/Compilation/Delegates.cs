/*
 * Delegate shapes for compiled expressions. FlareExpressionCompiler.Compile returns
 * CompiledFilterExpression, whose result may be Undefined.
 */
using System.Collections.Generic;
using Flare.Events;

namespace Flare.Expressions.Compilation
{
    public delegate object? CompiledFilterExpression(StructuredEvent context);

    public delegate object? CompiledLiftedFilterExpression(StructuredEvent context);

    public delegate object? CompiledPureExpression(IReadOnlyDictionary<string, object> context);

    public delegate object? CompiledPureUnaryExpression(object?[] liftedResults);
}
