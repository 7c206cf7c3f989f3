using Seq.Engine.Structured;
using System.Collections.Generic;
using Seq.Engine.Events;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries;

public class PreparedPredicate
{
    /// <summary>
    /// Each binding builds its parameter's value from the event when ToScalarPredicate is called;
    /// the body itself is never evaluated here.
    /// </summary>
    readonly (SeqParameterExpression Parameter, Func<StructuredEvent, SeqExpression> Create)[] _makeBindings;
    readonly SeqExpression _body;

    internal PreparedPredicate(
        IEnumerable<(SeqParameterExpression Parameter, Func<StructuredEvent, SeqExpression> Create)> makeBindings,
        SeqExpression body)
    {
        _makeBindings = makeBindings.ToArray();
        _body = body;
    }

    // ReSharper disable once UnusedMember.Global
    public SeqExpression ToScalarPredicate(StructuredEvent evt)
    {
        // The `with` statement prepends bindings to the ones we already use to partially evaluate
        // the predicate. The ability to do this to an existing prepared predicate is also why we
        // preserve the unevaluated body expression throughout.
        return new SeqBlockExpression(
            _makeBindings.Select(binding => new KeyValuePair<SeqParameterExpression, SeqExpression>(
                binding.Parameter,
                binding.Create(evt)
            )).ToArray(),
            _body);
    }
}
