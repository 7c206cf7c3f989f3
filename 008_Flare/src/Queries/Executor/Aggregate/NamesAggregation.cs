using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Queries.Executor.Aggregate
{
    /// <summary>
    /// Computes distinct records of dictionaries such that the output implicitly has a `name`
    /// column.
    /// </summary>
    internal class NamesAggregation : MultirowAggregation
    {
        private readonly HashSet<string> _values = new HashSet<string>();

        /// <summary>
        /// The set is taken as given, without copying, so Copy hands this constructor a fresh set
        /// to keep the two aggregations apart.
        /// </summary>
        private NamesAggregation(HashSet<string> values)
        {
            _values = values;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NamesAggregation"/> class.
        /// </summary>
        public NamesAggregation() : this(new HashSet<string>())
        {
        }

        /// <summary>
        /// Rebuilds the distinct set of columns.
        /// </summary>
        /// <returns>A list of column names.</returns>
        public override object[] CalculateRowset()
        {
            // Names are sorted case-insensitively so the output order does not depend on hash-set
            // order.
            return _values.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray();
        }

        /// <summary>
        /// Inserts the keys of a property bag into the set if they're not present; other values are ignored.
        /// </summary>
        public override void Update(object value, QueryExecutionState state)
        {
            // Only property bags add names; any other value leaves the set and the working-row
            // count as they are.
            if (!(value is IReadOnlyDictionary<string, object> obj))
            {
                return;
            }

            foreach (string k in obj.Keys)
            {
                // The first distinct name is not counted as an extra working row, so with the base
                // row every name is counted once: keys a, b, c add two rows.
                if (!_values.Contains(k) && _values.Count > 0)
                {
                    state.AddWorkingRow();
                }

                _values.Add(k);
            }
        }

        /// <summary>
        /// Merges 2 sets.
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="nextWindow"/> is of the wrong type.</exception>
        public override void Extend(Aggregation nextWindow, QueryExecutionState state)
        {
            if (!(nextWindow is NamesAggregation other))
            {
                throw new ArgumentException("Aggregation type is mismatched.", nameof(nextWindow));
            }

            int originalCount = _values.Count;
            _values.UnionWith(other._values);
            // Only names that were new to this set add working rows; with 3 names before and 5
            // after, 2 rows are added.
            state.AddWorkingRows(_values.Count - originalCount);
        }

        /// <summary>
        /// Creates a copy of this aggregation.
        /// </summary>
        public override Aggregation Copy()
        {
            // The copy owns its own set, so later updates to either aggregation never reach the
            // other.
            return new NamesAggregation(new HashSet<string>(_values));
        }
    }
}
