/*
 * Rewrites an expression tree so each event property it reads becomes a named parameter, and
 * returns a list pairing each parameter with a factory that builds a constant from an event.
 * Built-in properties bind to values taken from event fields. Other names become ElementAt lookups
 * into one shared "Properties" parameter. The rewriter records which names are read, or whether
 * the whole map is needed, and the Properties factory reads that state only when invoked, so
 * factories should run after Transform has finished.
 */
using StructuredEvent = Seq.Engine.Structured.StructuredEvent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Seq.Engine.Events;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Runtime;
using Seq.Engine.MemoryEncoding;
using Seq.Engine.Semantics;
using Seq.Engine.Flat;

namespace Seq.Engine.Expressions.Analysis;

// Rewrites `@` expressions in a way that lets us stay in the realm of lazy, streaming evaluation.
class SeqExpressionEphemeralRecordRewriter : SeqExpressionIdentityTransformer
{
    readonly List<(SeqParameterExpression, Func<StructuredEvent, SeqExpression>)> _bindings;
    readonly Dictionary<string, SeqParameterExpression> _bindingsByName = new();

    bool _requiresAllProperties;
    readonly HashSet<string> _includedProperties = new();

    SeqExpressionEphemeralRecordRewriter(List<(SeqParameterExpression, Func<StructuredEvent, SeqExpression>)> bindings)
    {
        // The list is filled in place and handed back through Rewrite, so it must start empty.
        if (bindings.Any()) throw new ArgumentException("Bindings must be empty.");
        _bindings = bindings;
    }

    public static void Rewrite(SeqExpression expression, out List<(SeqParameterExpression, Func<StructuredEvent, SeqExpression>)> bindings, out SeqExpression rewritten)
    {
        bindings = new List<(SeqParameterExpression, Func<StructuredEvent, SeqExpression>)>();
        var rewriter = new SeqExpressionEphemeralRecordRewriter(bindings);
        rewritten = rewriter.Transform(expression);
    }

    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        if (px.IsBuiltIn)
        {
            // A null Level reads as "Information", and Arrived, Timestamp ticks and EventType
            // become decimals. Any other built-in name binds to undefined.
            return px.PropertyName switch
            {
                "Level" => GetOrAddBinding(px.PropertyName, evt => evt.Level ?? "Information"),
                "Message" => GetOrAddBinding(px.PropertyName, evt => (object?)evt.Message ?? Undefined.Value),
                "Exception" => GetOrAddBinding(px.PropertyName, evt => (object?)evt.Exception ?? Undefined.Value),
                "Id" => GetOrAddBinding(px.PropertyName, evt => evt.Key.ToEventDocumentId()),
                "Arrived" => GetOrAddBinding(px.PropertyName, evt => (decimal)evt.ArrivalOrder),
                "Timestamp" => GetOrAddBinding(px.PropertyName, evt => (decimal)evt.Timestamp.Ticks),
                "MessageTemplate" => GetOrAddBinding(px.PropertyName, evt => (object?)evt.MessageTemplate ?? Undefined.Value),
                "EventType" => GetOrAddBinding(px.PropertyName, evt => (decimal)evt.EventType),
                "Properties" => GetOrAddAllPropertiesBinding(),
                "Data" => GetOrAddBinding(px.PropertyName, evt => Serializer.Deserialize(EventEncoder.Encode(evt).Value)),
                "Document" => GetOrAddBinding(px.PropertyName, evt => Encoding.UTF8.GetString(EventEncoder.Encode(evt).Value)),
                _ => GetOrAddBinding(px.PropertyName, _ => Undefined.Value),
            };
        }

        // Recording the name narrows the dictionary that the Properties factory builds later.
        _includedProperties.Add(px.PropertyName);
        // A user property Foo becomes ElementAt(Properties, 'Foo').
        return new SeqCallExpression(false, "ElementAt", GetOrAddPropertiesBinding(), new SeqConstantExpression(px.PropertyName));
    }

    SeqParameterExpression GetOrAddAllPropertiesBinding()
    {
        // The flag never resets, so the dictionary copies every property even when single names
        // were also referenced.
        _requiresAllProperties = true;
        return GetOrAddPropertiesBinding();
    }

    SeqParameterExpression GetOrAddPropertiesBinding()
    {
        return GetOrAddBinding("Properties", evt =>
        {
            var properties = new Dictionary<string, object>();
            // The flag and the name set are read per event, so they reflect the whole transformed
            // expression rather than the point where this binding was created.
            if (_requiresAllProperties)
            {
                foreach (var (k, v) in evt.Properties)
                    properties[k] = v;
            }
            else
            {
                foreach (var inc in _includedProperties)
                {
                    // Names absent from the event are left out of the dictionary.
                    if (evt.Properties.TryGetValue(inc, out object? v))
                        properties[inc] = v;
                }
            }

            return properties;
        });
    }

    SeqParameterExpression GetOrAddBinding(string name, Func<StructuredEvent, object> makeValue)
    {
        // There is at most one parameter per name. A later makeValue for an existing name is
        // discarded, which is why the Properties factory relies on shared state.
        if (_bindingsByName.TryGetValue(name, out var existing))
            return existing;

        var newBinding = new SeqParameterExpression(name);
        _bindingsByName.Add(name, newBinding);
        _bindings.Add((newBinding, evt =>
        {
            var value = makeValue(evt);
            // The Undefined sentinel becomes a call to _Seq_Undefined instead of a constant.
            if (value is not Undefined)
                return new SeqConstantExpression(value);

            return new SeqCallExpression(false, "_Seq_Undefined");
        }));
        return newBinding;
    }
}
