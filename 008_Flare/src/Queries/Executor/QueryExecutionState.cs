using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Flare.Queries.Executor;

using Flare.Events;

/// <summary>Maintains execution state for a query.</summary>
internal sealed class QueryExecutionState {
  /// <summary>The assumed amount of RAM (4 GiB) used when total RAM size is unknown.</summary>
  const long AssumedRamSize = 4L * 1024 * 1024 * 1024;

  readonly long? _totalMemoryBytes;
  readonly ulong _workingRowLimit;
  readonly CancellationToken _cancel;
  readonly DateTime _now;
  ulong _count;
  readonly RetrievalStatistics _stats = new RetrievalStatistics();
  /// <summary>
  /// Timing starts when the state is constructed, so elapsed time covers everything from then until
  /// Complete.
  /// </summary>
  readonly Stopwatch _sw = Stopwatch.StartNew();

  /// <summary>Create an execution state.</summary>
  /// <param name="cancel">The token that will be signalled in the event that the query is to be canceled.</param>
  /// <param name="now">The effective "time now" for the query execution, applied to relative date times.</param>
  /// <param name="totalMemoryBytes">The total amount of physical memory (RAM) available, expressed in bytes,
  /// or <c>null</c> if not known.</param>
  public QueryExecutionState(CancellationToken cancel, DateTime now, long? totalMemoryBytes) {
    _cancel = cancel;
    _now = now;
    _totalMemoryBytes = totalMemoryBytes;
    // The limit works out to a third of the memory size in rows. For the assumed 4 GiB: 4294967296
    // * 1024 / 12 = 366503875925, then / 256 = 1431655765 rows.
    _workingRowLimit = (ulong)((totalMemoryBytes ?? AssumedRamSize) * 1024 / 12) / 256;
  }

  // Called to indicate that the execution of the query has added a new row to the working set.
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void AddWorkingRow() {
    // Equality is enough because neither method lets the count pass the limit.
    if (_count == _workingRowLimit) {
      throw new FlareQueryExecutionException(
        $"The query needs more than the internal working row limit ({_workingRowLimit}) to complete; use a " +
        "shorter date range or coarser time slices to reduce working set requirements.");
    }

    _count++;
  }

  // Called to indicate that the execution of the query has added the given number of new rows to the working set.
  public void AddWorkingRows(int inc) {
    // The checked cast throws OverflowException for a negative increment. An increment that
    // exactly reaches the limit is still accepted.
    if (_count + checked((ulong)inc) > _workingRowLimit) {
      throw new FlareQueryExecutionException(
        $"The query needs more than the internal working row limit ({_workingRowLimit}) to complete; use a " +
        "shorter date range or coarser time slices to reduce working set requirements.");
    }

    // This cast cannot wrap because the check above has already rejected negative values.
    _count += (ulong)inc;
  }

  /// <summary>Retrieve execution statistics.</summary>
  public RetrievalStatistics Statistics => _stats;

  /// <summary>Get the cancellation token for the query.</summary>
  public CancellationToken Cancel => _cancel;

  /// <summary>Mark execution of the query as complete.</summary>
  /// <returns>Execution statistics to be used by the option.</returns>
  public ExecutionStatistics Complete() {
    _sw.Stop();
    return new ExecutionStatistics(_stats.ScannedEventCount, _stats.MatchingEventCount, _stats.UncachedSegmentsScanned, _sw.Elapsed);
  }

  /// <summary>Get the time now for the query.</summary>
  public DateTime Now => _now;

  /// <summary>Retrieve the total RAM available on the system, if known.</summary>
  public long? TotalMemoryBytes => _totalMemoryBytes;
}
