using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Analysis;

namespace Seq.Engine.Variables;

public static class VariableBinder
{
    /// <summary>
    /// Replace references to variables in the query with the specified values.
    /// </summary>
    /// <param name="query">The query to transform.</param>
    /// <param name="variables">Values of variables, applicable to the query.</param>
    /// <returns>A copy of the query, with value references replaced by constant expressions or constant value nodes.</returns>
    public static Query BindQueryVariables(Query query, IReadOnlyDictionary<string, object?> variables)
    {
        return new QueryExpressionTransformer(new VariableBindingTransformer(variables))
            .Transform(query);
    }
    
    /// <summary>
    /// Replace references to variables in the expression with the specified values.
    /// </summary>
    /// <param name="expression">The expression to transform.</param>
    /// <param name="variables">Values of variables, applicable to the expression.</param>
    /// <returns>A copy of the expression, with value references replaced by constant expressions or constant value nodes.</returns>
    public static SeqExpression BindExpressionVariables(SeqExpression expression, IReadOnlyDictionary<string, object?> variables) => 
        new VariableBindingTransformer(variables).Transform(expression);
}

class VariableBindingTransformer : SeqExpressionIdentityTransformer
{
    readonly IReadOnlyDictionary<string, object?> _variables;

    public VariableBindingTransformer(IReadOnlyDictionary<string, object?> variables)
    {
        _variables = variables;
    }

    /// <summary>
    /// A variable that is present but null still binds, to a null constant. Unknown variables are
    /// left to the base transformer.
    /// </summary>
    protected override SeqExpression Transform(SeqVariableExpression variable) =>
        _variables.TryGetValue(variable.VariableName, out var existingValue) ? 
            new SeqConstantExpression(ToRuntimeRepresentation(existingValue!)) : 
            base.Transform(variable);

    /// <summary>
    /// Converts values, recursively, into the shapes constants accept: null, bool, decimal, string,
    /// string-keyed dictionaries and object arrays. Example: int 3 becomes 3m and double 2.5
    /// becomes 2.5m. A double that is NaN, infinite or outside the decimal range makes the cast
    /// throw OverflowException.
    /// </summary>
    public static object? ToRuntimeRepresentation(object? value) =>
        value switch
        {
            null or bool or decimal or string => value,
            IReadOnlyDictionary<string, object?> dict => dict
                .ToDictionary(kvp => kvp.Key, kvp => ToRuntimeRepresentation(kvp.Value)),
            object?[] arr => arr.Select(ToRuntimeRepresentation).ToArray(),
            // Handle JSON deserialized types
            int i => (decimal)i,
            long l => (decimal)l,
            double d => (decimal)d,
            JObject jo => ToRuntimeRepresentation(jo.ToObject<Dictionary<string, object?>>()),
            JArray ja => ToRuntimeRepresentation(ja.ToObject<object[]>()),
            _ => throw new NotSupportedException($"Values of type {value.GetType()} cannot be represented as constants.")
        };
}
