/*
 * Reads the most recent native result code and its UTF-8 message into a managed buffer, retrying
 * with a larger buffer when the native call reports the buffer too small. The class also holds the
 * last recorded panic. The flags struct tells marshalling code whether to check a result for
 * success and whether to log panics.
 */
using System.Text;

namespace Flare.Ffi.Result;

public static class LastResult
{
    /// <summary>
    /// Marked volatile so that a panic stored on one thread is visible to readers on other threads
    /// without a lock.
    /// </summary>
    private static volatile PanicException? _lastPanic;

    internal static (FlareResult code, string message) GetLastResult()
    {
        // Starts with 1024 bytes; a longer message makes FillLastResult retry with a buffer of the
        // reported size.
        return FillLastResult(new byte[1024]);
    }

    public static PanicException? LastPanic
    {
        get => _lastPanic;
        internal set => _lastPanic = value;
    }

    private static unsafe (FlareResult code, string message) FillLastResult(Span<byte> buffer)
    {
        fixed (byte* ptr = buffer)
        {
            // Ignore turns off the binding's own success check, because this method inspects the
            // returned status itself below.
            var success = Bindings.LastResult((nint)ptr, (nuint)buffer.Length, out var written, out var resultCode, NonSuccessResultHandling.Ignore());
            if (success.IsBufferTooSmall())
            {
                // Here written is used as the new buffer size; for example, a 3000-byte message is
                // retried with a 3000-byte buffer.
                return FillLastResult(new byte[(int)written]);
            }
            else if (!success.IsSuccess())
            {
                throw new Exception("Failed to fill last native storage result");
            }
            else
            {
                // Only the first written bytes are decoded, so unused space at the end of the
                // buffer is dropped.
                return (resultCode, Encoding.UTF8.GetString(ptr, (int)written));
            }
        }
    }
}

/// <summary>
/// Controls how non-success results are handled when marshalling an <see cref="FlareResult"/>.
/// The zero value is <see cref="Throw"/>.
/// </summary>
internal struct NonSuccessResultHandling
{
    private bool _skipSuccessChecking;
    private bool _ignorePanics;

    public static NonSuccessResultHandling ForFinalizer() => new()
    {
        _skipSuccessChecking = true,
        _ignorePanics = true,
    };

    public static NonSuccessResultHandling ForEnumerator() => new()
    {
        _skipSuccessChecking = true,
        _ignorePanics = false,
    };

    /// <summary>
    /// The default value leaves both flags false, so success is checked and panics are logged.
    /// </summary>
    public static NonSuccessResultHandling Throw() => default;

    public static NonSuccessResultHandling Ignore() => new()
    {
        _skipSuccessChecking = true,
        _ignorePanics = true,
    };

    internal bool EnsureSuccess() => !_skipSuccessChecking;

    internal bool LogPanics() => !_ignorePanics;
}

public class SyntaxErrorException(string fragment) : FlareException($"Syntax error: {fragment}");
public class ValidationErrorException(string fragment) : FlareException($"Invalid query: {fragment}");
public sealed class PanicException : FlareException
{
    public DateTimeOffset Timestamp { get; }
    public override string? StackTrace { get; }

    internal PanicException(string message, string stackTrace) : base(message)
    {
        Timestamp = DateTimeOffset.UtcNow;
        StackTrace = stackTrace;
    }
}
