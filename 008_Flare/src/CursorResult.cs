/*
 * A stack-only result of one cursor step: it holds a status and, for a data step, a span over the
 * row, and GetRow turns that span into a Row reader or throws when there is no row.
 */
namespace Flare;

public ref struct CursorResult {
    internal static CursorResult Data(System.Span<byte> row) {
        return new CursorResult { _row = row, _result = Result.Ok };
    }

    internal static CursorResult Done() {
        return new CursorResult { _result = Result.Done };
    }

    internal static CursorResult OperationCanceled() {
        return new CursorResult { _result = Result.OperationCanceled };
    }

    public bool IsDone { get { return _result == Result.Done; } }
    public bool IsOperationCanceled { get { return _result == Result.OperationCanceled; } }
    public bool HasRow { get { return _result == Result.Ok; } }

    public void GetRow(out Row row) {
        if (_result != Result.Ok) { ThrowNoData(); }
        row = new Row(_row);
    }

    /// <summary>
    /// Canceled steps throw OperationCanceledException; done steps throw InvalidOperationException
    /// naming the status.
    /// </summary>
    private void ThrowNoData() {
        if (IsOperationCanceled) { throw new System.OperationCanceledException("The cursor operation was canceled."); }
        throw new System.InvalidOperationException($"`{nameof(CursorResult)}` with value `{_result}` has no data.");
    }

    private enum Result { Ok, Done, OperationCanceled };
    private Span<byte> _row;
    private Result _result;
}
