/*
 * Pairs a grouping key's source expression with its compiled form and an optional label; none of
 * the arguments is null-checked.
 */
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Planner
{
    class GroupingInstruction
    {
        public FilterExpression KeyExpression { get; }
        public CompiledLiftedFilterExpression Key { get; }
        public string Label { get; }

        public GroupingInstruction(FilterExpression keyExpression, CompiledLiftedFilterExpression key, string label = null)
        {
            KeyExpression = keyExpression;
            Key = key;
            Label = label;
        }

        public string LabelOrDefault()
        {
            if (Label != null) return Label;
            // Without a label, the key expression's own text is used as the group's label.
            return KeyExpression.ToString();
        }
    }

}
