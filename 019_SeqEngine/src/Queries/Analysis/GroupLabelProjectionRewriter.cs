using System;
using System.Linq;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Queries.Planner;

namespace Seq.Engine.Queries.Analysis;

/// <summary>
/// Handles a special case: if group is defined by an alias, an unqualified
/// reference to the alias in the query should refer to the *group*, not the
/// original expression -- otherwise you'd perform the same grouping twice, which
/// is nonsensical.
///
/// This rewriter converts unqualified references to group aliases in the query body
/// to aggregate references to the group instead (at execute time these will
/// be identical because of the way the "group by" operator works).
///
/// E.g.:
///
///     select city, count() group by comp(city)
///
/// To resolve this, the "city" reference in the select list needs to be interpreted
/// as referring to the "city" group value rather than the underlying data.
///
/// Note that this aliased expression cannot reliably be matched in the select list
/// directly by the PlanIntegrityChecker, so it is left unaliased in the plan.
///
/// The mapping from query grouping -> plan grouping is performed during analysis
/// and the PlanIntegrityChecker also verifies the aliases match. There may be other
/// special cases here than just aliases.
///
/// Doing things this way doesn't require any additional per-group storage, which is
/// why it's rewritten at parse time into the equivalent `X => first(City)` instead of
/// being rewritten as instruction for a special group-key extraction operator.
/// </summary>
class GroupLabelProjectionRewriter : SeqExpressionIdentityTransformer
{
    readonly GroupingInstruction[] _groupingInstructions;

    public static SeqExpression Rewrite(SeqExpression expression, GroupingInstruction[] groupingInstructions)
    {
        return new GroupLabelProjectionRewriter(groupingInstructions).Transform(expression);
    }

    GroupLabelProjectionRewriter(GroupingInstruction[] groupingInstructions)
    {
        _groupingInstructions = groupingInstructions ?? throw new ArgumentNullException(nameof(groupingInstructions));
    }

    /// <summary>
    /// Arguments of an aggregate keep their original meaning, so a property there still refers to
    /// the data.
    /// </summary>
    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // skip aggregate call columns, they should remain bare
        return AggregateOperationFinder.IsAggregateOperatorCall(lx) ? lx : base.Transform(lx);
    }

    /// <summary>
    /// A property is rewritten only if its name equals a grouping label; otherwise it is kept as it
    /// is.
    /// </summary>
    protected override SeqExpression Transform(SeqPropertyExpression px)
    {
        if (px.IsBuiltIn)
            return base.Transform(px); // preserve built-ins

        // When two groupings share a label, the first one wins.
        var groupingInstruction = _groupingInstructions.FirstOrDefault(gi => gi.Label == px.PropertyName);
        if (groupingInstruction == null)
            return base.Transform(px);

        // use `first()` as an identity aggregate that references the
        // group key directly, without redefining any underlying symbols.
        // any expression that matches the group definition will be aliased,
        // but it's weird to alias a group definition here with any of the
        // original aliases, or to make it refer to the group key via an `any()`
        // call (which currently does some special-casing that we want to avoid
        // relying on here where possible).
        return new SeqCallExpression(false, "first", groupingInstruction.Key);
    }
}
