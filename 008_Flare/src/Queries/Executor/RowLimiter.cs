/*
 * Counts rows produced by a query against a row limit. An explicit limit is reported by
 * AddOrSignalLimit returning true and setting IsExhausted, while a default limit throws
 * FlareQueryExecutionException. Being a mutable struct, it must be updated through one variable,
 * since a copy keeps its own count.
 */
namespace Flare.Queries.Executor {
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System;
  using Flare.Queries.Planner;
  using Native;

  struct RowLimiter {
    readonly int _limit;
    readonly bool _isDefault;

    public static RowLimiter Create(RowLimit rowLimit) {
      if (rowLimit is null) {
        throw new ArgumentNullException(nameof(rowLimit));
      }

      // Counts above int.MaxValue are clamped, so 5,000,000,000 becomes 2,147,483,647.
      return new RowLimiter(rowLimit.Count > int.MaxValue ? int.MaxValue : (int) rowLimit.Count, rowLimit.IsDefault);
    }

    RowLimiter(int limit, bool isDefault) {
      if (limit < 0) {
        throw new ArgumentOutOfRangeException(nameof(limit));
      }

      this._consumedCount = 0;
      this._limit = limit;
      this._isDefault = isDefault;
      this._isExhausted = false;
    }


    public int Limit {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _limit; }
    }

    public int ConsumedCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _consumedCount; }
    }
    public bool IsExhausted {
      get { return _isExhausted; }
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AddOrSignalLimit() {
      // The check runs before incrementing, so with a limit of 2 the third call signals and the
      // count never passes the limit.
      if (this._consumedCount == this._limit) {
        if (!this._isDefault) {
          this._isExhausted = true;
          return true;
        } else {
          ThrowDefaultLimitExhausted();
        }
      }
      this._consumedCount += 1;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool AddOrSignalLimit(int block) {
      // A whole block is rejected, not partly added: with limit 10 and 8 consumed, a block of 3
      // signals, a block of 2 fits exactly.
      if (this._consumedCount + block > this._limit) {
        if (!this._isDefault) {
          _isExhausted = true;
          return true;
        } else {
          ThrowDefaultLimitExhausted();
        }
      }
      this._consumedCount += block;
      return false;
    }

    int _consumedCount;
    bool _isExhausted;

    public int Remaining {
      get { return this._limit - this._consumedCount; }
    }

    /// <summary>
    /// Marks the limit fully used, so the next single add signals or throws.
    /// </summary>
    public int TakeRemaining() {
      var result = Remaining;
      this._consumedCount = this._limit;
      return result;
    }

    void ThrowDefaultLimitExhausted() {
      throw new FlareQueryExecutionException($"The query would return more than the default row limit ({this._limit}); " +
      "use a shorter date range, coarser time slices, or specify a `limit n` clause to explicitly override this.");
    }

    /// <summary>
    /// Throws an exception if this is at a default limit.
    ///
    /// This is used at the very end of processing when the ordinary signal of IsExhausted is incorrectly exactly at the limit.
    /// </summary>
    public void OnOverflow() {
      // Explicit limits ignore overflow here; only the default limit raises.
      if (this._isDefault) {
        ThrowDefaultLimitExhausted();
      }
    }
  }
}
