/*
 * Mutable counter of rows against a limit, shared by reference during query execution. When an
 * explicit limit is reached it marks itself exhausted and signals a stop. When the default limit
 * is reached it throws SeqQueryExecutionException instead. Because it is a struct, it must be
 * passed by ref, as TimeseriesBuilder does; a copy would count separately.
 */
using System;
using System.Runtime.CompilerServices;
using Seq.Storage.Queries.Planner;

namespace Seq.Storage.Queries.Executor
{
    struct RowLimiter
    {
        readonly int _limit;
        readonly bool _isDefault;
        int _count;
        bool _isExhausted;

        public static RowLimiter Create(RowLimit rowLimit)
        {
            if (rowLimit == null)
            {
                throw new ArgumentNullException(nameof(rowLimit));
            }
            return new RowLimiter(rowLimit.Count, rowLimit.IsDefault);
        }

        public RowLimiter(ulong limit, bool isDefault)
        {
            _count = 0;
            // The checked cast throws OverflowException for a limit above int.MaxValue.
            _limit = checked((int)limit);
            _isDefault = isDefault;
            _isExhausted = false;
        }

        public int Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _count; }
        }

        public bool IsExhausted
        {
            get { return _isExhausted; }
        }

        // Returns whether the query should stop, because the limit has been reached.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool AddOrSignalLimit()
        {
            // The test happens before the increment. With a limit of 2, the first two calls return
            // false and bring the count to 2, and the third call signals.
            if (_count == _limit)
            {
                if (!_isDefault)
                {
                    _isExhausted = true;
                    return true;
                }
                ThrowDefaultLimitExhausted();
            }
            _count = _count + 1;
            return false;
        }

        // Add another block of elements, all at once. Returns whether adding this block exceeded the limit,
        // meaning the query should stop.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool AddOrSignalLimit(int block)
        {
            // When a block does not fit, the count is left unchanged. For example, with a count of
            // 3, a block of 2 and a limit of 4, the call signals, and TakeRemaining then returns
            // 1.
            if (_count + block > _limit)
            {
                if (!_isDefault)
                {
                    _isExhausted = true;
                    return true;
                }
                ThrowDefaultLimitExhausted();
            }
            _count = _count + block;
            return false;
        }

        /// <summary>
        /// Sets the count to the limit, so every later single add signals or throws.
        /// </summary>
        public int TakeRemaining()
        {
            var remaining = _limit - _count;
            _count = _limit;
            return remaining;
        }

        private void ThrowDefaultLimitExhausted()
        {
            throw new SeqQueryExecutionException(
                $"The query would return more than the default row limit ({_limit}); use a shorter date range, coarser time slices, or specify a `limit n` clause to explicitly override this.");
        }

        public void OnOverflow()
        {
            // For an explicit limit an overflow is ignored here; only the default limit throws.
            if (_isDefault)
            {
                ThrowDefaultLimitExhausted();
            }
        }
    }
}
