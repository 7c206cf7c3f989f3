using System.Collections.Generic;
using System.Linq;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Queries;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionAliasReplacer : SeqExpressionIdentityTransformer
{
   private readonly bool _shallow;

   // Separate dictionaries for plain aliases (keyed by alias name) and built-in aliases
   // (keyed by property name with the '@' prefix stripped).
   private readonly Dictionary<string, SeqExpression>? _plain;
   private readonly Dictionary<string, SeqExpression>? _builtIn;

   public SeqExpressionAliasReplacer(IEnumerable<IAliasDefinition> aliasDefinitions, bool shallow = false)
   {
      _shallow = shallow;

      // If an alias name repeats, the later definition replaces the earlier one.
      var aliases = new Dictionary<string, SeqExpression>();
      foreach (var def in aliasDefinitions)
      {
         if (def.TryGetAlias(out var name, out var expression))
            aliases[name] = expression; // last definition wins (mirrors dictionary overwrite semantics)
      }

      var plainCount = 0;
      var builtInCount = 0;
      foreach (var kv in aliases)
      {
         if (kv.Key.StartsWith('@')) builtInCount++;
         else plainCount++;
      }

      // Only the dictionaries that are needed get allocated. A null dictionary means that kind has
      // no aliases, and Transform checks for null before looking anything up.
      if (plainCount > 0 && builtInCount == 0)
      {
         // All plain aliases — only allocate the plain dictionary.
         _plain = new Dictionary<string, SeqExpression>(aliases);
      }
      else if (plainCount == 0 && builtInCount > 0)
      {
         // All built-in aliases — store with '@' stripped.
         _builtIn = aliases.ToDictionary(kv => kv.Key[1..], kv => kv.Value);
      }
      else
      {
         // Mixed (or empty) — split into both dictionaries.
         _plain = [];
         _builtIn = [];
         foreach (var (key, expr) in aliases)
         {
            if (key.StartsWith('@'))
               _builtIn[key[1..]] = expr;
            else
               _plain[key] = expr;
         }
      }
   }

   protected override SeqExpression Transform(SeqCallExpression lx)
   {
      // In shallow mode, aggregate and set-function calls are returned untouched, so aliases
      // inside their arguments are not replaced.
      if (_shallow &&
         (QueryLanguage.AggregateOperators.Contains(lx.OperatorName) ||
            QueryLanguage.SetFunctions.Contains(lx.OperatorName)))
      {
         return lx;
      }
      return base.Transform(lx);
   }

   protected override SeqExpression Transform(SeqPropertyExpression px)
   {
      // A plain alias never matches a built-in property of the same name, and the reverse holds
      // too.
      if (!px.IsBuiltIn && _plain != null && _plain.TryGetValue(px.PropertyName, out var plainReplacement))
         return plainReplacement;

      if (px.IsBuiltIn && _builtIn != null && _builtIn.TryGetValue(px.PropertyName, out var builtInReplacement))
         return builtInReplacement;

      return base.Transform(px);
   }
}
