/*
 * Pairs a grouping key's expression tree with its compiled form and a case-insensitivity flag.
 * LabelOrDefault returns the label, or else the key expression as formatted by
 * FlareExpressionFormatter.
 */
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using Flare.Expressions.Formatting;

namespace Flare.Queries.Planner;

internal class GroupingInstruction
{
    /// <summary>
    /// No argument is null-checked here.
    /// </summary>
    public GroupingInstruction(FlareExpression keyExpression, CompiledLiftedFilterExpression key, bool ignoreCase, string label = null)
    {
        this.KeyExpression = keyExpression;
        this.Key = key;
        this.IgnoreCase = ignoreCase;
        this.Label = label;
    }

    public FlareExpression KeyExpression { get; }

    public CompiledLiftedFilterExpression Key { get; }

    public string Label { get; }

    public bool IgnoreCase { get; }

    public string LabelOrDefault()
    {
        return this.Label ?? FlareExpressionFormatter.Format(this.KeyExpression, false);
    }
}
