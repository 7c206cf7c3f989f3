/*
 * Collects a query's result rows into an array, applying the plan's row limit with or without
 * sorting. OrderedRowset keeps a sorted buffer of at most RowLimit.Count rows. It computes each
 * row's ordering values from the ordering instructions and uses a binary search to find where the
 * row goes. Once the buffer is full, a new row gets in only by pushing out the last one.
 * UnorderedRowset stores rows in arrival order until the limiter signals the limit. Both methods
 * check for cancellation periodically and report working rows to the execution state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Flare.MemoryEncoding;
using Flare.Queries.Planner;
using Flare.Util.Threading;

namespace Flare.Queries.Executor
{
    internal static class Materialize
    {
        private static readonly Comparer<object> DefaultComparer = Comparer<object>.Default;
        private static readonly StringComparer IgnoreCaseComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Materializes a rowset, taking care of sorting and row limiting.
        /// </summary>
        public static object[][] OrderedRowset(QueryPlan plan, string[] columns, OrderingInstruction[] instructions, IEnumerable<object[]> rowset, QueryExecutionState state)
        {
            // The starting capacity is the row limit, capped at 524288 entries; both arrays double
            // in size when more room is needed.
            var initialSize = (int)Math.Min(plan.RowLimit.Count, 524288ul);
            var result = new object[initialSize][];
            // orderValues[i] holds the computed ordering values for result[i], and the two arrays
            // are always shifted together.
            var orderValues = new object[initialSize][];

            var limiter = RowLimiter.Create(plan.RowLimit);

            var cancelToken = PeriodicCancellationToken.ForMemoryOperation(state.Cancel);

            var size = 0;
            var maxSize = (int)plan.RowLimit.Count;

            // columnValues is reused for every row; refProperties reads it through the column-name
            // schema, so the ordering expressions see the current row.
            var schema = new PropertySchema(columns);
            var columnValues = new object[columns.Length];
            var refProperties = new SchematicProperties(schema, columnValues);

            // This stays null until the buffer first fills, so OnOverflow runs only for the first
            // row that arrives at a full buffer, and a zero limit stops the loop at that point.
            object[]? tailOrderValue = null;

            foreach (var row in rowset)
            {
                for (var i = 0; i < columnValues.Length; i++)
                    columnValues[i] = row[i];

                var calculatedOrderValues = new object[instructions.Length];
                for (var i = 0; i < calculatedOrderValues.Length; i++)
                    calculatedOrderValues[i] = instructions[i].ValueExpression(refProperties);

                var increment = 0;
                // When the buffer is full, the row goes in only if it sorts strictly before the
                // current last row, and the shift below then drops the last row. Rows that tie
                // with the last row or sort after it are skipped.
                if (size == maxSize)
                {
                    if (tailOrderValue == null)
                    {
                        limiter.OnOverflow();
                        if (maxSize == 0) break;
                    }

                    tailOrderValue = orderValues[maxSize - 1];
                    if (OrderSameOrAfter(calculatedOrderValues, tailOrderValue, instructions))
                        continue;
                }
                else
                {
                    // When the buffer is still growing, increment makes the search cover only the
                    // size - 1 rows already stored, and the new slot at the end is free for the
                    // shift.
                    increment = 1;
                    size++;
                    cancelToken.ThrowIfCancellationRequested();
                    state.AddWorkingRow();
                    state.AddWorkingRow();
                    if (result.Length < size)
                    {
                        // The checked doubling makes an overflowing size throw instead of wrapping
                        // around.
                        Array.Resize(ref result, checked(size * 2));
                        Array.Resize(ref orderValues, checked(size * 2));
                    }
                }

                // For example, take an ascending buffer [1, 3, 5] where size has just become 4 and
                // the new value is 4. The search over three entries returns 2, the 5 moves to
                // index 3, and the 4 goes in at index 2.
                var pos = FindInsertionPoint(orderValues, size - increment, calculatedOrderValues, instructions);
                for (var i = size - 1; i > pos; i--)
                {
                    result[i] = result[i - 1];
                    orderValues[i] = orderValues[i - 1];
                }

                result[pos] = row;
                orderValues[pos] = calculatedOrderValues;
            }

            // Trims the array to the number of rows kept.
            if (result.Length != size) Array.Resize(ref result, size);
            return result;
        }

        public static object[][] UnorderedRowset(QueryPlan plan, IEnumerable<object[]> rowset, QueryExecutionState state)
        {
            // The starting capacity is the row limit, capped at 1048576 entries, and it doubles
            // when the array fills.
            var result = new object[(int)Math.Min(plan.RowLimit.Count, 1048576ul)][];
            var limiter = RowLimiter.Create(plan.RowLimit);
            var cancelToken = PeriodicCancellationToken.ForMemoryOperation(state.Cancel);

            foreach (var row in rowset)
            {
                // The row's slot is the consumed count read before AddOrSignalLimit; when that
                // call returns true, the loop stops without storing the row.
                var index = limiter.ConsumedCount;
                if (limiter.AddOrSignalLimit())
                    break;

                cancelToken.ThrowIfCancellationRequested();
                state.AddWorkingRow();

                if (result.Length == index)
                {
                    Array.Resize(ref result, checked(result.Length * 2));
                }

                result[index] = row;
            }

            if (result.Length != limiter.ConsumedCount) Array.Resize(ref result, limiter.ConsumedCount);
            return result;
        }

        /// <summary>
        /// Binary search over the first count entries. It returns the index of an entry that
        /// compares equal to toInsert, or otherwise the first index whose entry sorts after it.
        /// </summary>
        private static int FindInsertionPoint(object[][] list, int count, object[] toInsert, OrderingInstruction[] instructions)
        {
            var left = 0;
            var right = count - 1;
            while (left <= right)
            {
                var middle = (left + right) / 2;
                var test = list[middle];
                if (OrderBefore(test, toInsert, instructions))
                    left = middle + 1;
                else if (OrderAfter(test, toInsert, instructions))
                    right = middle - 1;
                else
                    return middle;
            }

            return left;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool OrderAfter(object?[] test, object?[] target, OrderingInstruction[] instructions)
        {
            for (var i = 0; i < test.Length; i++)
            {
                var testValue = test[i];
                var targetValue = target[i];
                // Positions where neither value is IComparable are skipped and never decide the
                // order. Under both comparers a null compares below any non-null value.
                if (testValue is IComparable || targetValue is IComparable)
                {
                    var v = instructions[i].IgnoreCase
                        ? IgnoreCaseComparer.Compare(testValue, targetValue)
                        : DefaultComparer.Compare(testValue, targetValue);

                    // A descending instruction flips the sign, so the same checks below work for
                    // both directions.
                    if (instructions[i].IsDescending)
                        v = -v;

                    if (v > 0) return true;
                    if (v < 0) return false;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool OrderBefore(object?[] test, object?[] target, OrderingInstruction[] instructions)
        {
            for (var i = 0; i < test.Length; i++)
            {
                var testValue = test[i];
                var targetValue = target[i];
                if (testValue is IComparable || targetValue is IComparable)
                {
                    var v = instructions[i].IgnoreCase
                        ? IgnoreCaseComparer.Compare(testValue, targetValue)
                        : DefaultComparer.Compare(testValue, targetValue);

                    if (instructions[i].IsDescending)
                        v = -v;

                    if (v < 0) return true;
                    if (v > 0) return false;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool OrderSameOrAfter(object?[] test, object?[] target, OrderingInstruction[] instructions)
        {
            // OrderAfter being true implies OrderBefore is false, so this amounts to "not strictly
            // before", and equal keys count as the same.
            return OrderAfter(test, target, instructions) || !OrderBefore(test, target, instructions);
        }
    }
}
