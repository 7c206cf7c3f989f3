// Stand-in for the SerilogTimings package (not served here): a timed operation that writes its
// outcome and elapsed time to Serilog's shared logger. Only the members that the program calls.
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace SerilogTimings;

public class Operation : IDisposable
{
    readonly ILogger _target;
    readonly string _messageTemplate;
    readonly object?[] _args;
    readonly bool _completeOnDispose;
    readonly long _start = Stopwatch.GetTimestamp();
    bool _finished;

    Operation(ILogger target, string messageTemplate, object?[] args, bool completeOnDispose)
    {
        _target = target;
        _messageTemplate = messageTemplate ?? throw new ArgumentNullException(nameof(messageTemplate));
        _args = args ?? [];
        _completeOnDispose = completeOnDispose;
    }

    /// <summary>
    /// Times a block: the operation is reported as completed when it is disposed.
    /// </summary>
    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static IDisposable Time(string messageTemplate, params object?[] args) =>
        new Operation(Log.Logger, messageTemplate, args, completeOnDispose: true);

    /// <summary>
    /// Begins an operation that must be completed explicitly; one that is disposed without
    /// Complete or Cancel is reported as abandoned.
    /// </summary>
    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static Operation Begin(string messageTemplate, params object?[] args) =>
        new Operation(Log.Logger, messageTemplate, args, completeOnDispose: false);

    public void Complete()
    {
        if (_finished) return;
        _finished = true;
        Write(LogEventLevel.Information, "completed");
    }

    /// <summary>
    /// Ends the operation without writing anything.
    /// </summary>
    public void Cancel() => _finished = true;

    public void Dispose()
    {
        if (_completeOnDispose)
        {
            Complete();
            return;
        }

        if (_finished) return;
        _finished = true;
        Write(LogEventLevel.Warning, "abandoned");
    }

    void Write(LogEventLevel level, string outcome)
    {
        var elapsed = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
        _target.Write(level, _messageTemplate + " " + outcome + " in {Elapsed:0.0} ms", [.. _args, elapsed]);
    }
}
