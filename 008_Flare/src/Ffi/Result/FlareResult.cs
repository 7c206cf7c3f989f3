/*
 * Wraps a native result code and an id, and turns non-success codes into exceptions.
 * HandleNonSuccessWith runs after each native call. It records a Panic as a PanicException
 * carrying the managed stack trace, optionally logs it, then calls EnsureSuccess if asked. Error
 * text comes from the last native result, used only when both its code and its id match this
 * instance.
 */
using System.Diagnostics;

namespace Flare.Ffi.Result;

public readonly struct FlareResult
{
    private readonly FlareResultValue _result;
    private readonly uint _id;


    internal static (FlareResult, string?) GetLastResult() => LastResult.GetLastResult();

    /// <summary>
    /// Syntax, validation, capacity and exhausted errors throw typed exceptions carrying just the
    /// native message fragment. Panic, OperationCanceled and all other failures use the full
    /// prefixed message.
    /// </summary>
    internal void EnsureSuccess()
    {
        if (IsSuccess())
            return;
        if (IsSyntaxError())
            throw new SyntaxErrorException(GetErrorMessageFragment());
        if (IsValidationError())
            throw new ValidationErrorException(GetErrorMessageFragment());
        if (IsCapacityError())
            throw new CapacityErrorException(GetErrorMessageFragment());
        if (IsExhaustedError())
            throw new ExhaustedErrorException(GetErrorMessageFragment());
        var message = GetErrorMessage();
        if (IsPanic())
            throw new PanicException(message, new StackTrace().ToString());
        if (IsOperationCanceled())
            throw new OperationCanceledException(message);
        throw new FlareException(message);
    }

    internal FlareResult HandleNonSuccessWith(NonSuccessResultHandling handling)
    {
        if (IsPanic())
        {
            var e = new PanicException(GetErrorMessage(), new StackTrace().ToString());
            if (handling.LogPanics())
                Serilog.Log.Warning(e, "Flare native storage panicked");
            // Stored whatever the handling is, so a panic is kept even when no exception is
            // thrown.
            LastResult.LastPanic = e;
        }

        if (handling.EnsureSuccess())
            EnsureSuccess();
        return this;
    }

    private string GetErrorMessage()
    {
        var (lastResult, message) = GetLastResult();
        // The id separates this result from an earlier one with the same code. A Panic with id 7
        // gets the native message only if the last result is also a Panic with id 7.
        if (lastResult._result == _result && lastResult._id == _id)
            return $"Flare native storage failed ({_result}), {message?.TrimEnd()}";
        return $"Flare native storage failed with {_result}";
    }

    private string GetErrorMessageFragment()
    {
        var (lastResult, message) = GetLastResult();
        if (lastResult._result == _result && lastResult._id == _id && message != null)
            return message.TrimEnd();
        return _result.ToString();
    }


    /// <summary>
    /// Done counts as success, so EnsureSuccess lets an end-of-results code through.
    /// </summary>
    internal bool IsSuccess() =>
        _result is FlareResultValue.Ok or FlareResultValue.Done;

    internal bool IsDone() => _result == FlareResultValue.Done;

    internal bool IsBufferTooSmall() => _result == FlareResultValue.BufferTooSmall;

    internal bool IsOperationCanceled() => _result == FlareResultValue.OperationCanceled;

    internal bool IsPanic() => _result == FlareResultValue.Panic;

    internal bool IsSyntaxError() => _result == FlareResultValue.SyntaxError;

    internal bool IsValidationError() => _result == FlareResultValue.ValidationError;

    internal bool IsCapacityError() => _result == FlareResultValue.CapacityError;

    internal bool IsExhaustedError() => _result == FlareResultValue.ExhaustedError;


    /// <summary>
    /// Values are implicit, from Ok = 0 to InvalidOperation = 13, so the order must stay in step
    /// with the native codes.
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
