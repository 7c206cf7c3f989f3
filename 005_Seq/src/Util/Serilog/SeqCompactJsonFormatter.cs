/*
 * Writes a Serilog event as one line of compact JSON in a fixed order. The order is @t timestamp,
 * optional @sp and @tr span and trace ids, and @mt template. Then come @r renderings for formatted
 * tokens, @l level when it is not Information, @x exception, and finally the properties. Format
 * adds the newline; the static FormatEvent does the writing and can be used with any value
 * formatter.
 */
using System;
using System.IO;
using System.Linq;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using Serilog.Parsing;

namespace Seq.Util.Serilog;

/// <summary>
/// An <see cref="ITextFormatter"/> that writes events in a compact JSON format, including the
/// message template, renderings of formatted property tokens, and span and trace information.
/// </summary>
public class SeqCompactJsonFormatter : ITextFormatter
{
    readonly JsonValueFormatter _valueFormatter;
        
    /// <summary>
    /// Construct a <see cref="SeqCompactJsonFormatter"/>, optionally supplying a formatter for
    /// <see cref="LogEventPropertyValue"/>s on the event.
    /// </summary>
    /// <param name="valueFormatter">A value formatter used to render <see cref="LogEventPropertyValue"/>s
    /// that appear on the event.</param>
    public SeqCompactJsonFormatter(JsonValueFormatter? valueFormatter = null)
    {
        // The default formatter tags structured values with "$type".
        _valueFormatter = valueFormatter ?? new JsonValueFormatter(typeTagName: "$type");
    }
        
    public void Format(LogEvent logEvent, TextWriter output)
    {
        FormatEvent(logEvent, output, _valueFormatter);
        output.WriteLine();
    }

    public static void FormatEvent(LogEvent logEvent, TextWriter output, JsonValueFormatter valueFormatter)
    {
        ArgumentNullException.ThrowIfNull(logEvent, nameof(logEvent));
        ArgumentNullException.ThrowIfNull(output, nameof(output));
        ArgumentNullException.ThrowIfNull(valueFormatter, nameof(valueFormatter));

        // The opening quote of the @t value is left open. Each optional field closes it with
        // "\",", and the @mt write closes it if none appeared. With no span or trace, the output
        // reads {"@t":"<timestamp>","@mt":...
        output.Write("{\"@t\":\"");
        output.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));
        if (logEvent.SpanId != null)
        {
            output.Write("\",\"@sp\":\"");
            output.Write(logEvent.SpanId.Value.ToHexString());
        }
        if (logEvent.TraceId != null)
        {
            output.Write("\",\"@tr\":\"");
            output.Write(logEvent.TraceId.Value.ToHexString());
        }
        output.Write("\",\"@mt\":");
        JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Text, output);

        // Only tokens with a format string, such as {Elapsed:0.00}, get an entry. They keep
        // template order, so the nth @r string belongs to the nth formatted token.
        var tokensWithFormat = logEvent.MessageTemplate.Tokens
            .OfType<PropertyToken>()
            .Where(pt => pt.Format != null)
            .ToArray();

        if (tokensWithFormat.Length != 0)
        {
            output.Write(",\"@r\":[");
            var delim = "";
            foreach (var r in tokensWithFormat)
            {
                output.Write(delim);
                delim = ",";                    
                var space = new StringWriter();
                // Each token is rendered against the event's properties into a temporary writer,
                // and the result is then written as one JSON string.
                r.Render(logEvent.Properties, space, null);
                JsonValueFormatter.WriteQuotedJsonString(space.ToString(), output);
            }
            output.Write(']');
        }

        // Information is left implicit by omitting @l; every other level is written by name.
        if (logEvent.Level != LogEventLevel.Information)
        {
            output.Write(",\"@l\":\"");
            output.Write(logEvent.Level);
            output.Write('\"');
        }

        if (logEvent.Exception != null)
        {
            output.Write(",\"@x\":");
            JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);   
        }

        // Three span-related property names are written as @st, @ps and @sk instead of under their
        // own names. Every other property keeps its name.
        foreach (var (key, value) in logEvent.Properties)
        {
            switch (key)
            {
                case "SpanStartTimestamp":
                    output.Write(",\"@st\":");
                    valueFormatter.Format(value, output);
                    break;
                case "ParentSpanId":
                    output.Write(",\"@ps\":");
                    valueFormatter.Format(value, output);
                    break;
                case "SpanKind":
                    output.Write(",\"@sk\":");
                    valueFormatter.Format(value, output);
                    break;
                default:
                {
                    var name = key;
                    // For example, a property named "@foo" is written as "@@foo", so it cannot
                    // clash with the reserved single-@ fields above.
                    if (name.Length > 0 && name[0] == '@')
                    {
                        // Escape first '@' by doubling
                        name = '@' + name;
                    }

                    output.Write(',');
                    JsonValueFormatter.WriteQuotedJsonString(name, output);
                    output.Write(':');
                    valueFormatter.Format(value, output);
                    break;
                }
            }
        }

        output.Write('}');
    }
}
