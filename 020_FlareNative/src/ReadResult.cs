using Flare.Native.Ffi;

namespace Flare.Native;

/// <summary>
/// Represents the state or result of a <see cref="Reader"/>, <see cref="Deleter"/> or
/// <see cref="Indexer"/> movement: a key and its value read into the caller's buffer, the end, or
/// a buffer too small for the next value.
/// </summary>
public struct ReadResult
{
    private enum State
    {
        Ok,
        Done,
        BufferTooSmall,
    }

    private Key _key;
    private byte[]? _buffer;
    private int _length;
    private State _state;

    internal static ReadResult From(Result.FlareResult result, Key key, byte[] buffer, nuint actualLength)
    {
        if (result.IsDone())
            return new() { _state = State.Done };
        if (result.IsBufferTooSmall())
            return new() { _length = (int)actualLength, _state = State.BufferTooSmall };
        result.EnsureSuccess();
        return new() { _key = key, _buffer = buffer, _length = (int)actualLength, _state = State.Ok };
    }

    /// <summary>
    /// When this returns <see langword="true"/>, <paramref name="required"/> is the minimum buffer
    /// length for the next value.
    /// </summary>
    public bool IsBufferTooSmall(out int required)
    {
        required = _state == State.BufferTooSmall ? _length : 0;
        return _state == State.BufferTooSmall;
    }

    public bool IsDone => _state == State.Done;

    /// <summary>
    /// The value is a view of the buffer that was read into, valid until that buffer is reused.
    /// </summary>
    public void GetData(out Key key, out Span<byte> value)
    {
        if (_state != State.Ok)
            throw new InvalidOperationException($"`{nameof(ReadResult)}` with value `{_state}` has no data.");

        key = _key;
        value = _buffer.AsSpan(0, _length);
    }
}
