using Seq.Storage.Structured;

namespace Seq.Storage.Filters.Compilation
{
    /// <summary>
    /// Evaluates a filter against an event; the result may be Undefined.
    /// </summary>
    public delegate object CompiledFilterExpression(StructuredEvent context);

    /// <summary>
    /// Evaluates an expression against an event, with Undefined lifted to null.
    /// </summary>
    public delegate object CompiledLiftedFilterExpression(StructuredEvent context);

    /// <summary>
    /// Takes an aggregated result and returns the modified, lifted result.
    /// </summary>
    public delegate object CompiledPureUnaryExpression(object result);

    /// <summary>
    /// Takes the values of a row's aliases and returns the lifted result.
    /// </summary>
    public delegate object CompiledPureExpression(object aliasValues);
}
