using System.Text;

namespace Flare.Native.Ffi;

/// <summary>
/// The result of every native call, and how a caller asks for a non-success result to be handled.
/// </summary>
internal static class Result
{
    /// <summary>
    /// The result pairs a code with an id, so the last native message can be matched to this exact
    /// result rather than to a later call on the same thread.
    /// </summary>
    public readonly struct FlareResult
    {
        private readonly FlareResultValue _result;
        private readonly uint _id;

        /// <summary>
        /// Done counts as success, so a reader that has reached its end does not throw.
        /// </summary>
        internal bool IsSuccess() => _result is FlareResultValue.Ok or FlareResultValue.Done;

        internal bool IsDone() => _result == FlareResultValue.Done;

        internal bool IsBufferTooSmall() => _result == FlareResultValue.BufferTooSmall;

        internal bool IsOperationCanceled() => _result == FlareResultValue.OperationCanceled;

        internal void EnsureSuccess()
        {
            if (IsSuccess())
                return;
            var message = GetErrorMessage();
            if (IsOperationCanceled())
                throw new OperationCanceledException(message);
            throw new InvalidOperationException(message);
        }

        private unsafe string GetErrorMessage()
        {
            var buffer = new byte[1024];
            while (true)
            {
                fixed (byte* ptr = buffer)
                {
                    var result = Bindings.LastResult((nint)ptr, (nuint)buffer.Length, out var written, out var lastResult, Ffi.NonSuccessResultHandling.Ignore);
                    if (result.IsBufferTooSmall())
                    {
                        buffer = new byte[(int)written];
                        continue;
                    }

                    // A message that belongs to another call is not reported as this one's.
                    if (!result.IsSuccess() || lastResult._result != _result || lastResult._id != _id)
                        return $"Flare native storage failed with {_result}";
                    return $"Flare native storage failed ({_result}), {Encoding.UTF8.GetString(ptr, (int)written).TrimEnd()}";
                }
            }
        }

        /// <summary>
        /// The numeric values are implicit and must stay in the same order as the codes of the
        /// native library.
        /// </summary>
        private enum FlareResultValue : uint
        {
            Ok,
            Done,
            BufferTooSmall,
            OperationCanceled,
            SyntaxError,
            ValidationError,
            CapacityError,
            ExhaustedError,
            ArgumentNull,
            InternalError,
            Panic,
            IOError,
            ArgumentOutOfRange,
            InvalidOperation,
        }
    }

    /// <summary>
    /// The handlings a caller names; each gives the value that the bindings take.
    /// </summary>
    internal static class NonSuccessResultHandling
    {
        public static Ffi.NonSuccessResultHandling Throw() => Ffi.NonSuccessResultHandling.Throw;

        /// <summary>
        /// Done, BufferTooSmall and OperationCanceled come back to the caller instead of throwing.
        /// </summary>
        public static Ffi.NonSuccessResultHandling ForEnumerator() => Ffi.NonSuccessResultHandling.Ignore;

        /// <summary>
        /// Finalizers never throw.
        /// </summary>
        public static Ffi.NonSuccessResultHandling ForFinalizer() => Ffi.NonSuccessResultHandling.Ignore;
    }

    public static FlareResult HandleNonSuccessWith(this FlareResult result, Ffi.NonSuccessResultHandling handling)
    {
        if (handling == Ffi.NonSuccessResultHandling.Throw)
            result.EnsureSuccess();
        return result;
    }
}
