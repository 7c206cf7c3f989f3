/*
 * Equality comparer for group keys. Two keys are equal when their value arrays have the same
 * length and match position by position. A position is compared without regard to case when the
 * grouping instruction at that position sets IgnoreCase. GetHashCode makes the same per-position
 * choice of comparer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Flare.Expressions.Runtime;
using Flare.Queries.Planner;

namespace Flare.Queries.Executor
{
    internal class GroupKeyComparer : IEqualityComparer<GroupKey>
    {
        private readonly GroupingInstruction[] _groupings;

        public GroupKeyComparer(GroupingInstruction[] groupings)
        {
            _groupings = groupings ?? throw new ArgumentNullException(nameof(groupings));
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public bool Equals(GroupKey x, GroupKey y)
        {
            var xValues = x.AsValues();
            var yValues = y.AsValues();
            // Two keys whose value arrays are both null are equal; a null array never equals a
            // non-null one.
            if (xValues == null)
                return yValues == null;

            if (yValues == null)
                return false;

            if (xValues.Length != yValues.Length)
                return false;

            // Each key must have no more values than there are grouping instructions, because
            // _groupings is read at the same index.
            for (var i = 0; i < xValues.Length; i++)
            {
                var xValue = xValues[i];
                var yValue = yValues[i];
                // A null slot matches only another null slot.
                if (xValue == null)
                {
                    if (yValue != null) return false;
                }
                else if (_groupings[i].IgnoreCase)
                {
                    if (!RuntimeValueComparer.IgnoreCase.Equals(xValue, yValue))
                        return false;
                }
                else if (!Value.RuntimeEquals(xValue, yValue))
                {
                    return false;
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public int GetHashCode(GroupKey obj)
        {
            var values = obj.AsValues();
            if (values == null) return 0;

            // The hash starts at the key length and adds each position's hash, and a null slot
            // adds the length. For example, a two-value key with one null and one value hashing to
            // 10 gives 2 + 2 + 10 = 14.
            var h = values.Length;

            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value == null)
                {
                    h += values.Length;
                }
                else if (_groupings[i].IgnoreCase)
                {
                    h += RuntimeValueComparer.IgnoreCase.GetHashCode(values[i]);
                }
                else
                {
                    h += Value.GetRuntimeHashCode(values[i]);
                }
            }

            return h;
        }
    }
}
