/*
 * Compares group keys position by position, using the grouping instruction at the same index to
 * decide whether that value is compared ignoring case. Non-null values go to
 * RuntimeValueComparer.IgnoreCase or to Value.RuntimeEquals. Keys must not be default, because
 * AsValues throws on them, and each non-null position i reads _groupings[i].
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Seq.Engine.Expressions.Runtime;
using Seq.Engine.Queries.Planner;

namespace Seq.Engine.Queries.Executor;

class GroupKeyComparer : IEqualityComparer<GroupKey>
{
    readonly GroupingInstruction[] _groupings;

    public GroupKeyComparer(GroupingInstruction[] groupings) => _groupings = groupings ?? throw new ArgumentNullException(nameof(groupings));

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool Equals(GroupKey x, GroupKey y)
    {
        var xValues = x.AsValues();
        var yValues = y.AsValues();

        if (xValues.Length != yValues.Length)
            return false;

        for (var i = 0; i < xValues.Length; i++)
        {
            var thisValue = xValues[i];
            var otherValue = yValues[i];

            // Null is checked before any instruction is read, so null positions never touch
            // _groupings.
            if (thisValue == null)
            {
                if (otherValue != null)
                    return false;

                continue;
            }

            if (_groupings[i].IgnoreCase)
            {
                if (!RuntimeValueComparer.IgnoreCase.Equals(thisValue, otherValue))
                    return false;

                continue;
            }

            if (!Value.RuntimeEquals(thisValue, otherValue))
                return false;
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int GetHashCode(GroupKey obj)
    {
        var values = obj.AsValues();

        var hashCode = values.Length;

        for (var i = 0; i < values.Length; i++)
        {
            // A null adds the key length instead of a value hash. Example: [null, s] hashes to 2 +
            // 2 + hash(s) under the comparer chosen for s.
            if (values[i] == null)
            {
                hashCode += values.Length;
                continue;
            }

            // The hash uses the same case rule as Equals, so values that match only ignoring case
            // can land in the same bucket.
            if (_groupings[i].IgnoreCase)
                hashCode += RuntimeValueComparer.IgnoreCase.GetHashCode(values[i]);
            else
                hashCode += Value.GetRuntimeHashCode(values[i]);
        }

        return hashCode;
    }
}
