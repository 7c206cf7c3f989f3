/*
 * Writes each Serilog event as one compact JSON object, with reserved @-prefixed fields for
 * timestamp, span and trace ids, message template, renderings, level and exception, followed by
 * the event's properties. Format adds a newline after each object. FormatEvent writes the object
 * alone and takes the value formatter as an argument, so callers can supply their own. Span
 * timing, parent and kind properties, and a property named @d, are written under short reserved
 * names instead of their own keys.
 */
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using Serilog.Parsing;

namespace Seq.Diagnostics.Logging;

/// <summary>
/// Serilog text formatter for the new Seq file format.
/// </summary>
/// <param name="valueFormatter">A value formatter used to format literals. If <code>null</code>, a reasonable default will be created.</param>
public class SeqCompactJsonFormatter(JsonValueFormatter? valueFormatter = null) : ITextFormatter
{
   /// <summary>
   /// The default formatter writes the type tag of structured values under "$type".
   /// </summary>
   readonly JsonValueFormatter _valueFormatter = valueFormatter ?? new JsonValueFormatter("$type");

   /// <summary>
   /// Format the log event into the output.
   /// </summary>
   public void Format(LogEvent logEvent, TextWriter output)
   {
      FormatEvent(logEvent, output, _valueFormatter);
      output.WriteLine();
   }

   /// <summary>
   /// Format the log event into the output, without a trailing newline.
   /// </summary>
   /// <param name="logEvent">The event to format.</param>
   /// <param name="output">The output.</param>
   /// <param name="valueFormatter">A value formatter for <see cref="ScalarValue" /> literals.</param>
   public static void FormatEvent(LogEvent logEvent, TextWriter output, JsonValueFormatter valueFormatter)
   {
      ArgumentNullException.ThrowIfNull(logEvent);
      ArgumentNullException.ThrowIfNull(output);
      ArgumentNullException.ThrowIfNull(valueFormatter);

      output.Write("{\"@t\":\"");
      output.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));

      // Each optional field below starts with a quote that closes the previous string value, so
      // @t, @sp and @tr stay well-formed whether or not span and trace ids are present.
      if (logEvent.SpanId is { } spanId)
      {
         output.Write("\",\"@sp\":\"");
         output.Write(spanId.ToHexString());
      }

      if (logEvent.TraceId is { } traceId)
      {
         output.Write("\",\"@tr\":\"");
         output.Write(traceId.ToHexString());
      }

      output.Write("\",\"@mt\":");
      JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Text, output);

      // Only property tokens that carry a format string, such as {Elapsed:0.###}, get a
      // pre-rendered string in @r, written in the order they appear in the template.
      var tokensWithFormat = logEvent.MessageTemplate.Tokens
         .OfType<PropertyToken>()
         .Where(pt => pt.Format != null);

      if (tokensWithFormat.Any())
      {
         output.Write(",\"@r\":[");
         var delim = string.Empty;
         foreach (var r in tokensWithFormat)
         {
            output.Write(delim);
            delim = ",";
            var space = new StringWriter();
            r.Render(logEvent.Properties, space);
            JsonValueFormatter.WriteQuotedJsonString(space.ToString(), output);
         }

         output.Write(']');
      }

      // Information is the implied level, so @l is written only for other levels, for example
      // "@l":"Warning".
      if (logEvent.Level != LogEventLevel.Information)
      {
         output.Write(",\"@l\":\"");
         output.Write(logEvent.Level);
         output.Write('"');
      }

      if (logEvent.Exception is { } exception)
      {
         output.Write(",\"@x\":");
         JsonValueFormatter.WriteQuotedJsonString(exception.ToString(), output);
      }

      foreach (var (key, value) in logEvent.Properties)
      {
         string name;
         // These keys are mapped to reserved field names and written without the escaping given to
         // other keys.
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

            case "@d":
               output.Write(",\"@d\":");
               valueFormatter.Format(value, output);
               break;

            default:
               // Any other key starting with @ gets a second @, so a property named @x is written
               // as @@x and can't be mistaken for the reserved exception field.
               if (key.Length > 0 &&
                   key[0] == '@')
                  name = "@" + key;
               else
                  name = key;

               output.Write(',');
               JsonValueFormatter.WriteQuotedJsonString(name, output);
               output.Write(':');
               valueFormatter.Format(value, output);
               break;
         }
      }

      output.Write('}');
   }
}
