using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Seq.Features.Telemetry;

class TelemetryException : Exception
{
    private TelemetryException(string toString)
    {
        _toString = toString ?? throw new ArgumentNullException(nameof(toString));
    }
    
    internal const string StackTraceSeparator = "   --- End of inner exception stack trace ---";
    internal const string MessageSeparator = " ---> ";
    readonly string _toString;

    /// <summary>
    /// Serilog renders exceptions through ToString, so this override makes sure only the prepared
    /// text is sent.
    /// </summary>
    public override string ToString()
    {
        return _toString;
    }
    
    public static TelemetryException FromException(Exception ex)
    {
        if (ex == null) throw new ArgumentNullException(nameof(ex));

        return new TelemetryException(Format(ex));
    }

    static string Format(Exception ex)
    {
        var builder = new StringBuilder();
        Format(builder, ex);
        return builder.ToString();
    }

    static void Format(StringBuilder builder, Exception ex)
    {
        var aggregate = ex as AggregateException;
        // Flatten folds nested aggregates into one level. The flattened copy has not been thrown,
        // so it has no stack trace of its own, and the original aggregate's trace is passed below
        // as a fallback.
        var realException = aggregate?.Flatten() ?? ex;

        FormatMessage(builder, realException);
        builder.AppendLine();
        FormatStackTrace(builder, realException, aggregate?.StackTrace);

        // This is not the most sophisticated of ToString implementations but it gets the job done for AggregateExceptions.
        if (aggregate != null && aggregate.InnerExceptions.Count > 1)
        {
            var i = 0;
            foreach (var inner in aggregate.InnerExceptions)
            {
                builder.AppendLine();
                builder.Append($"---> (Inner Exception #{i}) ");
                Format(builder, inner);
                builder.AppendLine("<---");
                i++;
            }
        }
    }

    static void FormatMessage(StringBuilder builder, Exception ex)
    {
        var exMessage = ex.Message;

        // Only the first five characters are kept. For example, "Value cannot be null" becomes
        // "Value...", and an empty or null message becomes "(no message)".
        var messagePreview = !string.IsNullOrEmpty(exMessage) ? Truncate(exMessage, 5) : "(no message)";
        
        builder.Append($"{ex.GetType().FullName}: {messagePreview}");

        var additionalDataLines = GetAdditionalDataLines(ex);
        foreach (var line in additionalDataLines)
        {
            // It's odd having this after the exception's message, but this allows us to keep the same class/message format
            // as the original exception, which makes things less confusing for a user that already knows
            // what "normal" looks like.
            builder.AppendLine();
            builder.Append(line);
        }

        // Inner messages are appended on the same logical line after " ---> ", so the output reads
        // outermost to innermost.
        if (ex.InnerException != null)
        {
            builder.Append(MessageSeparator);
            FormatMessage(builder, ex.InnerException);
        }
    }

    static string[] GetAdditionalDataLines(Exception ex)
    {
        switch (ex)
        {
            case ArgumentException argEx:
                return [$"Parameter name: {argEx.ParamName}"];
            case System.ComponentModel.Win32Exception w32Ex:
                // Formatted as eight uppercase hex digits; for example, code 5 becomes 0x00000005.
                return [$"Native error code: 0x{w32Ex.NativeErrorCode:X8}"];
            default:
                return [];
        }
    }

    static void FormatStackTrace(StringBuilder builder, Exception ex, string actualStackTrace = null)
    {
        // The innermost trace is written first, and each outer trace follows a separator line.
        // This matches the order of the message chain read in reverse.
        if (ex.InnerException != null)
        {
            FormatStackTrace(builder, ex.InnerException);
            builder.AppendLine();
            builder.AppendLine(StackTraceSeparator);
        }

        // The fallback trace is used only at the top level, because the recursive call above does
        // not pass it on.
        builder.Append(ex.StackTrace ?? actualStackTrace ?? "  at (no stack trace)");
    }

    static string Truncate(string s, int len)
    {
        if (s.Length <= len)
            return s;

        // The cut-off text always ends with "...", so a truncated preview is five characters plus
        // three dots.
        return s.Substring(0, len) + "...";
    }
}
