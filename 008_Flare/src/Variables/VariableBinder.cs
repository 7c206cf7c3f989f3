using System;
using System.Collections.Generic;
using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Queries.Analysis;
using Flare.Queries.Ast;
using Newtonsoft.Json.Linq;

namespace Flare.Variables;

public static class VariableBinder
{
    /// <summary>
    /// A copy of the query in which references to the given variables are replaced by constants.
    /// </summary>
    public static Query BindQueryVariables(Query query, IReadOnlyDictionary<string, object> variables) =>
        new QueryExpressionTransformer(new VariableBindingTransformer(variables)).Transform(query);

    class VariableBindingTransformer : FlareExpressionIdentityTransformer
    {
        readonly IReadOnlyDictionary<string, object> _variables;

        public VariableBindingTransformer(IReadOnlyDictionary<string, object> variables)
        {
            _variables = variables;
        }

        /// <summary>
        /// Unknown variables are left as they are; a variable present but null binds to null.
        /// </summary>
        protected override FlareExpression Transform(FlareVariableExpression variable) =>
            _variables.TryGetValue(variable.VariableName, out var value)
                ? new FlareConstantExpression(ToRuntimeRepresentation(value))
                : base.Transform(variable);

        /// <summary>
        /// Converts values, recursively, into the shapes constants hold: null, bool, decimal,
        /// string, string-keyed dictionaries and object arrays.
        /// </summary>
        static object? ToRuntimeRepresentation(object? value) =>
            value switch
            {
                null or bool or decimal or string => value,
                IReadOnlyDictionary<string, object?> dict => dict.ToDictionary(kvp => kvp.Key, kvp => ToRuntimeRepresentation(kvp.Value)),
                object?[] arr => arr.Select(ToRuntimeRepresentation).ToArray(),
                int i => (decimal)i,
                long l => (decimal)l,
                double d => (decimal)d,
                JObject jo => ToRuntimeRepresentation(jo.ToObject<Dictionary<string, object?>>()),
                JArray ja => ToRuntimeRepresentation(ja.ToObject<object[]>()),
                _ => throw new NotSupportedException($"Values of type {value.GetType()} cannot be represented as constants.")
            };
    }
}
