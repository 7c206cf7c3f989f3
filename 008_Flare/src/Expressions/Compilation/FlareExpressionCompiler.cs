/*
 * Turns an expression tree into nested closures, each an Evaluator that takes the event and the
 * current scope. CompileNode walks the tree once, and at evaluation the closures only call their
 * children. Operator metadata is read by reflection from the public static methods of Operators
 * into a table built at type initialization. CompileCall checks arity against that table at
 * compile time, then checks each argument against the attributes per event before invoking the
 * method. Scope is an immutable linked list, so lambdas and blocks extend it without changing the
 * caller's chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Flare.Events;
using Flare.Expressions.Ast;
using Flare.Expressions.Runtime;
using Flare.Semantics;

namespace Flare.Expressions.Compilation
{
    /// <summary>
    /// Compiles a rewritten expression into a delegate over events. Calls run the functions of
    /// <see cref="Operators"/>, applying their metadata: without [AcceptUndefined] or [AcceptNull]
    /// an undefined or null argument makes the result undefined, [Numeric] and [NumericComparable]
    /// need numbers and [Boolean] needs booleans. `and`, `or`, `if` and Coalesce are evaluated
    /// lazily, here, rather than by their <see cref="Operators"/> stubs.
    /// </summary>
    internal static class FlareExpressionCompiler
    {
        private delegate object? Evaluator(StructuredEvent evt, Scope? scope);

        /// <summary>
        /// One name and value with a link outward. A newer binding of the same name shadows an
        /// older one.
        /// </summary>
        private sealed class Scope
        {
            public Scope(string name, object? value, Scope? parent)
            {
                Name = name;
                Value = value;
                Parent = parent;
            }

            public string Name { get; }
            public object? Value { get; }
            public Scope? Parent { get; }
        }

        private sealed class OperatorInfo
        {
            public OperatorInfo(MethodInfo method)
            {
                Method = method;
                Parameters = method.GetParameters();
                // An argument for a [Special] parameter skips the undefined, null, numeric and
                // boolean checks.
                IsSpecial = Parameters.Select(p => p.IsDefined(typeof(SpecialAttribute))).ToArray();
                AcceptNull = method.IsDefined(typeof(AcceptNullAttribute));
                AcceptUndefined = method.IsDefined(typeof(AcceptUndefinedAttribute));
                Numeric = method.IsDefined(typeof(NumericAttribute)) || method.IsDefined(typeof(NumericComparableAttribute));
                Boolean = method.IsDefined(typeof(BooleanAttribute));
            }

            public MethodInfo Method { get; }
            public ParameterInfo[] Parameters { get; }
            public bool[] IsSpecial { get; }
            public bool AcceptNull { get; }
            public bool AcceptUndefined { get; }
            public bool Numeric { get; }
            public bool Boolean { get; }
        }

        /// <summary>
        /// Method names are the keys, under the operator comparer. Two methods whose names collide
        /// under it, overloads included, make ToDictionary throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, OperatorInfo> OperatorsByName = typeof(Operators)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .ToDictionary(m => m.Name, m => new OperatorInfo(m), ExpressionLanguage.OperatorComparer);

        public static CompiledFilterExpression Compile(FlareExpression expression)
        {
            var evaluator = CompileNode(expression ?? throw new ArgumentNullException(nameof(expression)));
            return evt => evaluator(evt, null);
        }

        private static Evaluator CompileNode(FlareExpression expression)
        {
            switch (expression)
            {
                case FlareConstantExpression constant:
                    var value = constant.ConstantValue;
                    return (_, _) => value;
                case FlarePropertyExpression { IsBuiltIn: true } builtIn:
                    return CompileBuiltIn(builtIn.PropertyName);
                case FlarePropertyExpression property:
                    var name = property.PropertyName;
                    // An absent property is Undefined, which keeps it distinct from a property
                    // that is present with a null value.
                    return (evt, _) => evt.Properties.TryGetValue(name, out var v) ? v : Undefined.Value;
                case FlareParameterExpression parameter:
                    var parameterName = parameter.ParameterName;
                    return (_, scope) => Lookup(scope, parameterName);
                case FlareVariableExpression variable:
                    var variableName = variable.VariableName;
                    return (_, scope) => Lookup(scope, variableName);
                case FlareTextExpression text:
                    var textValue = text.Text;
                    return (_, _) => textValue;
                case FlareWildcardExpression:
                    return (_, _) => Undefined.Value;
                case FlareArrayExpression array:
                    var elements = array.Elements.Select(CompileNode).ToArray();
                    return (evt, scope) => elements.Select(e => e(evt, scope)).ToArray();
                case FlareObjectExpression obj:
                    var members = obj.Members.Select(m => (Key: CompileNode(m.Key), Value: CompileNode(m.Value))).ToArray();
                    return (evt, scope) =>
                    {
                        var result = new Dictionary<string, object?>();
                        // A key that does not evaluate to a string drops its member; when keys
                        // repeat, the last value wins.
                        foreach (var (key, val) in members)
                            if (key(evt, scope) is string k)
                                result[k] = val(evt, scope);
                        return (IReadOnlyDictionary<string, object?>)result;
                    };
                case FlareLambdaExpression lambda:
                    var body = CompileNode(lambda.Body);
                    var lambdaParameter = lambda.Parameters.FirstOrDefault()?.ParameterName ?? "";
                    // Only the first parameter is bound. The Func captures the event and the scope
                    // at creation, so the body sees the enclosing bindings plus its argument.
                    return (evt, scope) => new Func<object, object?>(arg => body(evt, new Scope(lambdaParameter, arg, scope)));
                case FlareBlockExpression block:
                    var bindings = block.Bindings.Select(b => (b.Key, Value: CompileNode(b.Value))).ToArray();
                    var blockBody = CompileNode(block.Body);
                    return (evt, scope) =>
                    {
                        // Each binding is evaluated in the scope extended by the earlier ones, so
                        // in let a = 1, b = a + 1 the second binding sees a.
                        foreach (var (key, val) in bindings)
                            scope = new Scope(key, val(evt, scope), scope);
                        return blockBody(evt, scope);
                    };
                case FlareCallExpression call:
                    return CompileCall(call);
                default:
                    throw new FlareFilterCompilationException($"The expression `{expression}` cannot be compiled.");
            }
        }

        private static object? Lookup(Scope? scope, string name)
        {
            for (var s = scope; s != null; s = s.Parent)
                if (s.Name == name)
                    return s.Value;
            return Undefined.Value;
        }

        /// <summary>
        /// Timestamp, Arrived and EventType become decimals, the type the numeric checks require.
        /// An unknown built-in name compiles to Undefined rather than failing.
        /// </summary>
        private static Evaluator CompileBuiltIn(string name) => name switch
        {
            "Timestamp" => (evt, _) => (decimal)evt.UtcTimestamp.Ticks,
            "Arrived" => (evt, _) => (decimal)evt.ArrivalOrder,
            "Id" => (evt, _) => evt.Key is { } key ? EventAsDocument.ToEventDocumentId(key) : Undefined.Value,
            "EventType" => (evt, _) => (decimal)evt.EventType,
            "Level" => (evt, _) => evt.Level ?? (object)Undefined.Value,
            "Message" => (evt, _) => evt.Message ?? (object)Undefined.Value,
            "MessageTemplate" => (evt, _) => evt.MessageTemplate ?? (object)Undefined.Value,
            "Exception" => (evt, _) => evt.Exception ?? (object)Undefined.Value,
            "Properties" => (evt, _) => evt.Properties,
            "Data" or "Document" => (evt, _) => evt.Document,
            _ => (_, _) => Undefined.Value
        };

        private static Evaluator CompileCall(FlareCallExpression call)
        {
            // Operands are compiled even for the lazy forms below; those forms only skip running
            // them.
            var operands = call.Operands.Select(CompileNode).ToArray();

            if (ExpressionLanguage.IsSameOperator(call.OperatorName, "And") && operands.Length == 2)
            {
                var (left, right) = (operands[0], operands[1]);
                return (evt, scope) =>
                {
                    // A non-boolean left side gives Undefined without running the right. A false
                    // left side returns false at once. So false and Undefined gives false, while
                    // true and Undefined gives Undefined.
                    if (left(evt, scope) is not bool l) return Undefined.Value;
                    if (!l) return Operators.InternedFalseValue;
                    return right(evt, scope) is bool r ? (r ? Operators.InternedTrueValue : Operators.InternedFalseValue) : Undefined.Value;
                };
            }

            if (ExpressionLanguage.IsSameOperator(call.OperatorName, "Or") && operands.Length == 2)
            {
                var (left, right) = (operands[0], operands[1]);
                // Any value other than true, Undefined included, counts as false, so Or never
                // yields Undefined. The right side runs only when the left is not true.
                return (evt, scope) =>
                    true.Equals(left(evt, scope)) || true.Equals(right(evt, scope))
                        ? Operators.InternedTrueValue
                        : Operators.InternedFalseValue;
            }

            if (ExpressionLanguage.IsSameOperator(call.OperatorName, "_Seq_IfThenElse") && operands.Length == 3)
            {
                var (condition, consequent, alternative) = (operands[0], operands[1], operands[2]);
                // Only an exact true chooses the consequent; false, null and Undefined all choose
                // the alternative. Only the chosen branch runs.
                return (evt, scope) => true.Equals(condition(evt, scope)) ? consequent(evt, scope) : alternative(evt, scope);
            }

            if (ExpressionLanguage.IsSameOperator(call.OperatorName, "Coalesce") && operands.Length == 2)
            {
                var (first, second) = (operands[0], operands[1]);
                return (evt, scope) =>
                {
                    var value = first(evt, scope);
                    // The second operand runs only when the first is null or Undefined, so
                    // Coalesce(0, 1) gives 0.
                    return value != null && value is not Undefined ? value : second(evt, scope);
                };
            }

            if (!OperatorsByName.TryGetValue(call.OperatorName, out var op))
                throw new FlareFilterCompilationException($"The function name `{call.OperatorName}` was not recognized.");

            // For three parameters with one of them optional, two or three operands compile, while
            // one or four throw.
            var required = op.Parameters.Count(p => !p.IsOptional);
            if (operands.Length < required || operands.Length > op.Parameters.Length)
                throw new FlareFilterCompilationException(
                    $"The function `{call.OperatorName}` accepts {op.Parameters.Length} arguments, but {operands.Length} were supplied.");

            return (evt, scope) =>
            {
                var args = new object?[op.Parameters.Length];
                for (var i = 0; i < args.Length; ++i)
                {
                    if (i >= operands.Length)
                    {
                        // Trailing operands that are left out take the parameter's declared
                        // default.
                        args[i] = op.Parameters[i].DefaultValue;
                        continue;
                    }

                    var arg = operands[i](evt, scope);
                    if (!op.IsSpecial[i])
                    {
                        // The first failing check returns Undefined without evaluating later
                        // operands. For a [Numeric] operator, Undefined and '5' both fail even
                        // when AcceptUndefined allows Undefined past the first check.
                        if (arg is Undefined && !op.AcceptUndefined ||
                            arg is null && !op.AcceptNull ||
                            op.Numeric && arg is not decimal ||
                            op.Boolean && arg is not bool && arg is not Undefined)
                            return Undefined.Value;
                    }

                    args[i] = arg;
                }

                try
                {
                    return op.Method.Invoke(null, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    // Rethrows the operator's own exception with its stack trace instead of the
                    // reflection wrapper. The throw below is never reached.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            };
        }
    }
}
