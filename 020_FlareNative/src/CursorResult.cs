namespace Flare.Native;

/// <summary>
/// Represents the state or result of a <see cref="Cursor"/> movement operation.
/// </summary>
public ref struct CursorResult
{
    /// <summary>
    /// Each instance holds exactly one state. HasRow, IsDone, IsOperationCanceled and
    /// IsBufferTooSmall each test a single value, so at most one of them is true.
    /// </summary>
    private enum Result
    {
        Ok,
        Done,
        BufferTooSmall,
        OperationCanceled,
    }

    private Key _key;
    /// <summary>
    /// Holds the span as given, without copying it. Being a ref struct keeps this result off the
    /// heap.
    /// </summary>
    private Span<byte> _row;
    private int _requiredLength;
    private Result _result;

    internal static CursorResult Data(Key key, Span<byte> row)
    {
        return new()
        {
            _key = key,
            _row = row,
            _result = Result.Ok
        };
    }

    internal static CursorResult Done()
    {
        return new()
        {
            _result = Result.Done
        };
    }

    internal static CursorResult OperationCanceled()
    {
        return new()
        {
            _result = Result.OperationCanceled
        };
    }

    internal static CursorResult BufferTooSmall(int requiredLength)
    {
        return new()
        {
            _requiredLength = requiredLength,
            _result = Result.BufferTooSmall
        };
    }

    /// <summary>
    /// True if the result is the <see cref="CursorResult.BufferTooSmall"/> result.
    /// </summary>
    /// <remarks>
    /// When this method returns <see langword="true"/>, the <paramref name="required" /> minimum
    /// memory buffer length is reported.
    /// </remarks>
    public bool IsBufferTooSmall(out int required)
    {
        // For every other state, required is set to 0 so that the out parameter is always
        // assigned.
        if (_result != Result.BufferTooSmall)
        {
            required = 0;
            return false;
        }

        required = _requiredLength;
        return true;
    }

    /// <summary>
    /// True if the result is the <see cref="CursorResult.Done"/> result.
    /// </summary>
    public bool IsDone => _result == Result.Done;

    /// <summary>
    /// True if the result is the <see cref="CursorResult.OperationCanceled"/> result.
    /// </summary>
    public bool IsOperationCanceled => _result == Result.OperationCanceled;

    /// <summary>
    /// True if the cursor is pointing to a row.
    /// </summary>
    public bool HasRow => _result == Result.Ok;

    /// <summary>
    /// Gets the current key and row.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown if the result does not have row data.
    /// </exception>
    /// <seealso cref="HasRow"/>
    /// <exception cref="OperationCanceledException">
    /// Thrown if the cursor operation was canceled.
    /// </exception>
    /// <seealso cref="IsOperationCanceled"/>
    public void GetRow(out Key key, out Row row)
    {
        // Done and BufferTooSmall results raise InvalidOperationException. A canceled result
        // raises OperationCanceledException instead.
        if (_result != Result.Ok)
        {
            ThrowNoData();
        }

        key = _key;
        // Row wraps the same span, so the row is valid only while that memory is unchanged.
        row = new(_row);
    }

    private void ThrowNoData()
    {
        // Checked first so that cancellation surfaces as its own exception type rather than as a
        // generic missing-data error.
        if (IsOperationCanceled)
        {
            throw new OperationCanceledException("The cursor operation was canceled.");
        }

        throw new InvalidOperationException($"`{nameof(CursorResult)}` with value `{_result}` has no data.");
    }
}
