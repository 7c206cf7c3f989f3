/*
 * Substitutes property references with aliased expressions. Plain aliases and `@`-prefixed
 * built-in aliases are kept in separate lookups, so a plain property and a built-in property with
 * the same name resolve independently. A property with no matching alias falls through to the base
 * identity transform unchanged.
 */
using System.Collections.Generic;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Native;

class SeqExpressionAliasReplacer : SeqExpressionIdentityTransformer
{
    /// <summary>
    /// Either lookup may be null when the alias set contains no keys of that kind. The transform
    /// checks for this before each lookup.
    /// </summary>
    readonly Dictionary<string, SeqExpression> _plain;
    readonly Dictionary<string, SeqExpression> _builtIn;

    /// <summary>
    /// If all keys are plain, the dictionary is used as given; if all start with '@', they are copied
    /// with the '@' stripped. A mix is split, and the '@' is stripped from built-in keys.
    /// </summary>
    public SeqExpressionAliasReplacer(Dictionary<string, SeqExpression> aliases)
    {
        var plainCount = 0;
        var builtInCount = 0;
        
        foreach (var (alias, _) in aliases)
        {
            if (alias.StartsWith('@'))
                builtInCount++;
            else
                plainCount++;
        }

        // An empty alias dictionary matches neither branch and lands in the split case, leaving
        // both lookups empty but non-null. When `aliases` is used as given it keeps the caller's
        // key comparer, while the copies use the default comparer.
        if (plainCount != 0 && builtInCount == 0)
            _plain = aliases;
        else if (plainCount == 0 && builtInCount != 0)
        {
            _builtIn = new();
            foreach (var (alias, anonymous) in aliases)
                _builtIn.Add(alias[1..], anonymous);
        }
        else
        {
            _plain = new();
            _builtIn = new();

            foreach (var (alias, anonymous) in aliases)
            {
                if (alias.StartsWith('@'))
                    _builtIn.Add(alias[1..], anonymous);
                else
                    _plain.Add(alias, anonymous);
            }
        }
    }

    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        // The property's built-in flag picks the lookup, and the name is matched without the `@`,
        // so alias `@Timestamp` replaces built-in `Timestamp` but not a plain property
        // `Timestamp`.
        if (!px.IsBuiltIn && _plain != null && _plain.TryGetValue(px.PropertyName, out var valuePlain))
            return valuePlain;

        if (px.IsBuiltIn && _builtIn != null && _builtIn.TryGetValue(px.PropertyName, out var valueBuiltIn))
            return valueBuiltIn;
        
        return base.Transform(px);
    }
}
