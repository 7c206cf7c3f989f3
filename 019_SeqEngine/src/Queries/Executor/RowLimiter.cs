/*
 * Counts rows against a limit during execution. Exceeding a default limit throws a user-facing
 * error; an explicit limit instead marks the limiter exhausted and returns true so the caller
 * stops. It is a mutable struct, so it must be passed by ref, as TimeseriesBuilder does, or counts
 * taken on a copy are lost.
 */
using System;
using System.Runtime.CompilerServices;
using Seq.Engine.Queries.Planner;

namespace Seq.Engine.Queries.Executor;

struct RowLimiter
{
    public static RowLimiter Create(RowLimit rowLimit)
    {
        // The unsigned count is clamped to int.MaxValue so the cast to int cannot wrap to a
        // negative value.
        return new RowLimiter(
            rowLimit.Count > int.MaxValue
            ? int.MaxValue
            : (int)rowLimit.Count,
            rowLimit.IsDefault);
    }

    public static RowLimiter CreateForDefault(RowLimit rowLimit)
    {
        // An explicit limit n becomes a default limit of n + 1, so exceeding it throws instead of
        // truncating. With 100, single-row calls succeed 101 times and the 102nd throws; a block
        // is instead rejected once it would take the total past 101.
        return rowLimit.IsDefault || rowLimit == RowLimit.None
        ? Create(rowLimit)
        : Create(new RowLimit(rowLimit.Count + 1, isDefault: true));
    }

    readonly int _limit;
    readonly bool _isDefault;
    int _consumedCount;
    bool _isExhausted;
    RowLimiter(int limit, bool isDefault)
    {
        if (limit < 0)
            throw new ArgumentOutOfRangeException(nameof(limit));

        _consumedCount = 0;
        _limit = limit;
        _isDefault = isDefault;
        _isExhausted = false;
    }

    public bool IsExhausted => _isExhausted;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AddOrSignalLimit()
    {
        if (_consumedCount == _limit)
        {
            if (_isDefault)
                ThrowDefaultLimitExhausted();

            _isExhausted = true;
            return true;
        }

        _consumedCount++;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AddOrSignalLimit(int block)
    {
        if (_consumedCount + block > _limit)
        {
            if (_isDefault)
                ThrowDefaultLimitExhausted();

            _isExhausted = true;
            return true;
        }

        _consumedCount += block;
        return false;
    }

    int Remaining => _limit - _consumedCount;

    public int TakeRemaining()
    {
        var remaining = Remaining;
        _consumedCount = _limit;
        return remaining;
    }

    void ThrowDefaultLimitExhausted()
    {
        throw new SeqQueryExecutionException($"The query would return more than the default row limit ({_limit}); use a shorter date range, coarser time slices, or specify a `limit n` clause to explicitly override this.");
    }
}
