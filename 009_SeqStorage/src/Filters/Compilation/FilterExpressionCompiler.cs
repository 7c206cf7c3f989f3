/*
 * Compiles a filter tree once into nested closures, so evaluating an event does not walk the tree
 * again. Each closure takes the event and a chain of lambda bindings. Compile starts with no
 * bindings; lambda nodes capture the current event and chain, and parameter nodes search that
 * chain. Calls are matched to Operators methods by reflection at compile time. Attribute flags
 * read at that point decide which operand values may reach the method at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Structured;

namespace Seq.Storage.Filters.Compilation
{
    /// <summary>
    /// Compiles a rewritten filter expression into a delegate over an event. Calls go to the
    /// Operators method of the same name; And and Or stop early, and the wildcard operators run a
    /// lambda over the elements of an array or the values of an object.
    /// </summary>
    static class FilterExpressionCompiler
    {
        /// <summary>
        /// Every compiled node has this shape; the frame is null outside any lambda.
        /// </summary>
        delegate object Evaluator(StructuredEvent evt, Frame frame);

        /// <summary>
        /// The values bound to lambda parameters, innermost first.
        /// </summary>
        class Frame
        {
            public Frame(string name, object value, Frame parent)
            {
                Name = name;
                Value = value;
                Parent = parent;
            }

            public string Name { get; }
            public object Value { get; }
            public Frame Parent { get; }
        }

        /// <summary>
        /// A lambda value created during evaluation: it pairs the compiled body with the event and
        /// the enclosing frame in effect when the lambda node ran.
        /// </summary>
        class Lambda
        {
            public Lambda(string parameterName, Evaluator body, StructuredEvent evt, Frame frame)
            {
                ParameterName = parameterName;
                Body = body;
                Event = evt;
                Frame = frame;
            }

            string ParameterName { get; }
            Evaluator Body { get; }
            StructuredEvent Event { get; }
            Frame Frame { get; }

            public bool IsTrueFor(object argument)
            {
                // Each argument gets a new frame whose parent is the captured one, so outer
                // parameters stay visible and a same-named inner one hides them. Only a boolean
                // true counts, so null and Undefined count as false.
                return true.Equals(Body(Event, new Frame(ParameterName, argument, Frame)));
            }
        }

        /// <summary>
        /// These are boxed once, so And, Or and the wildcards return shared objects instead of
        /// boxing again for each event.
        /// </summary>
        static readonly object True = true, False = false;

        public static CompiledFilterExpression Compile(FilterExpression expression)
        {
            if (expression == null) throw new ArgumentNullException(nameof(expression));
            var evaluator = new Compiler().Transform(expression);
            // The frame starts as null, so a parameter referenced outside any lambda evaluates to
            // Undefined.
            return evt => evaluator(evt, null);
        }

        class Compiler : FilterExpressionTransformer<Evaluator>
        {
            protected override Evaluator Transform(FilterCallExpression lx)
            {
                var operands = lx.Operands.Select(Transform).ToArray();

                // The right operand runs only when the left is exactly true. Anything else,
                // Undefined included, gives False, so And never yields Undefined.
                if (FilterLanguage.IsSameOperator(lx.OperatorName, "And") && operands.Length == 2)
                    return (e, f) => true.Equals(operands[0](e, f)) && true.Equals(operands[1](e, f)) ? True : False;

                // The right side runs only when the left is not true, and the result is always
                // True or False.
                if (FilterLanguage.IsSameOperator(lx.OperatorName, "Or") && operands.Length == 2)
                    return (e, f) => true.Equals(operands[0](e, f)) || true.Equals(operands[1](e, f)) ? True : False;

                var any = FilterLanguage.IsSameOperator(lx.OperatorName, FilterLanguage.ToRuntimeWildcardOperator(FilterWildcard.Any));
                if (any || FilterLanguage.IsSameOperator(lx.OperatorName, FilterLanguage.ToRuntimeWildcardOperator(FilterWildcard.All)))
                {
                    // The check is on the source operand because its compiled form is cast to
                    // Lambda at run time.
                    if (operands.Length != 2 || !(lx.Operands[1] is FilterLambdaExpression))
                        throw new SeqFilterCompilationException($"The `{lx.OperatorName}` operator requires a collection and a predicate.");
                    return (e, f) =>
                    {
                        var elements = Elements(operands[0](e, f));
                        // A value that is neither a dictionary nor a list gives Undefined rather
                        // than false.
                        if (elements == null) return Undefined.Value;
                        var lambda = (Lambda)operands[1](e, f);
                        // Following LINQ, Any over an empty collection gives False and All gives
                        // True.
                        return (any ? elements.Any(lambda.IsTrueFor) : elements.All(lambda.IsTrueFor)) ? True : False;
                    };
                }

                // A method matches when its name agrees and every parameter beyond those supplied
                // is named length. For example, Substring called with two operands matches its
                // three parameters, and length stays null. The first match in reflection order
                // wins.
                var method = typeof(Operators).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => FilterLanguage.IsSameOperator(m.Name, lx.OperatorName) && m.GetParameters().Length >= operands.Length &&
                                         m.GetParameters().Skip(operands.Length).All(p => p.Name == "length"));
                if (method == null)
                    throw new SeqFilterCompilationException($"The function name `{lx.OperatorName}` with {operands.Length} argument(s) was not recognized.");

                var acceptUndefined = method.IsDefined(typeof(AcceptUndefinedAttribute));
                var acceptNull = method.IsDefined(typeof(AcceptNullAttribute));
                var numeric = method.IsDefined(typeof(NumericAttribute)) || method.IsDefined(typeof(NumericComparableAttribute));
                var boolean = method.IsDefined(typeof(BooleanAttribute));
                var arity = method.GetParameters().Length;
                var invoke = (Func<object[], object>)(args => method.Invoke(null, args));

                return (e, f) =>
                {
                    // The array is sized to the method's full arity, so parameters with no operand
                    // stay null.
                    var args = new object[arity];
                    for (var i = 0; i < operands.Length; ++i)
                    {
                        var arg = operands[i](e, f);
                        // Operands are checked in order, and the first one that fails returns
                        // Undefined without evaluating the rest or calling the method. For
                        // example, Add with 1 and "x" gives Undefined.
                        if (!acceptUndefined && arg is Undefined) return Undefined.Value;
                        if (!acceptNull && arg == null) return Undefined.Value;
                        if (numeric && !(arg is decimal)) return Undefined.Value;
                        // Null and Undefined pass this check but were already stopped above unless
                        // the method accepts them.
                        if (boolean && arg != null && !(arg is bool) && !(arg is Undefined)) return Undefined.Value;
                        args[i] = arg;
                    }
                    return invoke(args);
                };
            }

            protected override Evaluator Transform(FilterConstantExpression cx)
            {
                var value = cx.ConstantValue;
                return (e, f) => value;
            }

            protected override Evaluator Transform(FilterHashExpression hx)
            {
                var hash = hx.Hash;
                return (e, f) => e.Hash == hash ? True : False;
            }

            protected override Evaluator Transform(FilterPropertyExpression px)
            {
                var name = px.PropertyName;
                if (!px.IsBuiltIn)
                    return (e, f) => e.Properties != null && e.Properties.TryGetValue(name, out var value) ? value : Undefined.Value;

                switch (name)
                {
                    // Times, arrival order and the event type become decimals, so numeric
                    // operators accept them; Timestamp is in UTC ticks.
                    case "Id": return (e, f) => EventAsDocument.ToEventDocumentId(e.Key);
                    case "Timestamp": return (e, f) => (decimal)e.UtcTimestamp.Ticks;
                    case "Arrived": return (e, f) => (decimal)e.ArrivalOrder;
                    case "EventType": return (e, f) => (decimal)e.Hash;
                    case "Level": return (e, f) => Document(e, "Level");
                    case "Message": return (e, f) => Document(e, "RenderedMessage");
                    case "MessageTemplate": return (e, f) => Document(e, "MessageTemplate");
                    case "Exception": return (e, f) => Document(e, "Exception");
                    case "Properties": return (e, f) => Document(e, "Properties");
                    // An unknown built-in name evaluates to Undefined for every event instead of
                    // failing compilation.
                    default: return (e, f) => Undefined.Value;
                }
            }

            protected override Evaluator Transform(FilterSubpropertyExpression spx)
            {
                var receiver = Transform(spx.Receiver);
                var name = spx.PropertyName;
                // Reading a subproperty of anything but a string-keyed dictionary, Undefined
                // included, gives Undefined.
                return (e, f) => receiver(e, f) is IReadOnlyDictionary<string, object> d && d.TryGetValue(name, out var value) ? value : Undefined.Value;
            }

            protected override Evaluator Transform(FilterTextExpression tx)
            {
                object value = tx.Text;
                // The Regex is built once at compile time; other text stays a plain string.
                if (tx.Matching == FilterTextMatching.RegularExpression || tx.Matching == FilterTextMatching.RegularExpressionInsensitive)
                    value = new Regex(tx.Text, tx.Matching == FilterTextMatching.RegularExpressionInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None);
                return (e, f) => value;
            }

            protected override Evaluator Transform(FilterLambdaExpression lmx)
            {
                if (lmx.Parameters.Length != 1)
                    throw new SeqFilterCompilationException("Only single-parameter lambdas are supported.");
                var name = lmx.Parameters[0].ParameterName;
                var body = Transform(lmx.Body);
                // Each evaluation creates a fresh Lambda bound to the current event and frame, so
                // its body can see the parameters of enclosing lambdas.
                return (e, f) => new Lambda(name, body, e, f);
            }

            protected override Evaluator Transform(FilterParameterExpression prx)
            {
                var name = prx.ParameterName;
                return (e, f) =>
                {
                    // The search runs from innermost to outermost, so the nearest binding of a
                    // name wins.
                    for (var frame = f; frame != null; frame = frame.Parent)
                        if (frame.Name == name)
                            return frame.Value;
                    return Undefined.Value;
                };
            }

            protected override Evaluator Transform(FilterWildcardExpression wx)
            {
                // A wildcard node that reaches the compiler always fails compilation.
                throw new SeqFilterCompilationException("A wildcard can only appear in an indexer within a comparison.");
            }

            static object Document(StructuredEvent e, string name)
            {
                return e.Document.TryGetValue(name, out var value) ? value : Undefined.Value;
            }

            static IEnumerable<object> Elements(object items)
            {
                // For objects the elements are their values, not their keys.
                if (items is IReadOnlyDictionary<string, object> d) return d.Values;
                if (items is IReadOnlyList<object> list) return list;
                return null;
            }
        }
    }
}
