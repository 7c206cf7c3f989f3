/*
 * Writes a log event to a TextWriter as one compact JSON object, building the envelope text by
 * hand and passing values to a shared Json.NET serializer. A flat event is decoded into its
 * structured form first. The structured overload then writes "@t", then each other envelope field
 * only when it has a value, and then the user properties. Two helpers add the optional nested
 * arrays and maps. The static serializer is set up once and used by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Seq.Engine;
using Seq.Engine.Flat;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Serilog.Formatting.Json;

namespace Seq.InputOutput.Emission
{
    public class EmissionFormatter
    {
        /// <summary>
        /// Configured once in the static constructor and shared by all methods here, so property
        /// values, map entries and direct Serialize calls are all formatted the same way.
        /// </summary>
        static readonly JsonSerializer JsonSerializer;

        static EmissionFormatter()
        {
            JsonSerializer = new JsonSerializer();
            // Registered before any serialization, so every value written through this serializer
            // passes through this converter.
            JsonSerializer.Converters.Add(new PreciseDecimalWriteConverter());
        }

        /// <summary>
        /// Gives callers the same serializer settings that are used for event property values.
        /// </summary>
        public static void Serialize(TextWriter textWriter, object value)
        {
            JsonSerializer.Serialize(textWriter, value);
        }

        public static void FormatEvent(FlatEvent logEvent, TextWriter output, bool render, bool includeEventId)
        {
            var evt = EventEncoder.Decode(logEvent);
            FormatEvent(evt, output, render, includeEventId);
        }

        public static void FormatEvent(StructuredEvent structured, TextWriter output, bool render, bool includeEventId)
        {
            if (structured == null) throw new ArgumentNullException(nameof(structured));
            if (output == null) throw new ArgumentNullException(nameof(output));

            // The trailing discard drops the last component of the deconstruction, which is never
            // written.
            var (evt, assignedIdValue, level, exception,
                formattedMessage, messageTemplate, properties,
                renderings, trace, span, renderedArray, arrayData,
                start, parentSpanId, spanKind, tags, data,
                _) = structured;

            // Event envelope

            output.Write(@"{""@t"":""");
            var strictTimestamp = evt.AsTimestamp();
            // The "O" round-trip pattern produces ISO 8601 text, and it is quoted by hand rather
            // than escaped.
            output.Write(strictTimestamp.ToString("O"));
            output.Write('"');

            if (messageTemplate != null)
            {
                output.Write(",\"@mt\":");
                JsonValueFormatter.WriteQuotedJsonString(messageTemplate, output);
            }

            if (render)
            {
                output.Write(",\"@m\":");
                // Falls back from the formatted message to the template, then to an empty string,
                // so when render is true "@m" is always a JSON string and never null.
                var sanitizedMessage = formattedMessage ?? messageTemplate ?? "";
                JsonValueFormatter.WriteQuotedJsonString(sanitizedMessage, output);
            }

            if (assignedIdValue != null)
            {
                var assignedIdNumber = assignedIdValue.Value;
                output.Write(",\"@i\":\"");
                // Lowercase hex padded to eight digits; for example, 255 becomes "000000ff".
                output.Write(assignedIdNumber.ToString("x8"));
                output.Write('"');
            }
            
            if (includeEventId)
            {
                output.Write(",\"@seqid\":\"");
                output.Write(evt.ToEventDocumentId());
                output.Write('"');
            }

            // Written only when there is a non-empty list and also a message template; otherwise
            // the renderings are dropped.
            if (renderings != null && renderings.Any() && messageTemplate != null)
            {
                output.Write(",\"@r\":[");
                var renderingDelimiter = "";
                foreach (var rendering in renderings)
                {
                    output.Write(renderingDelimiter);
                    renderingDelimiter = ",";
                    JsonValueFormatter.WriteQuotedJsonString(rendering, output);
                }
                output.Write(']');
            }
            
            // A null level is omitted, and so is any level starting with "Inf" in any case, such
            // as "Information" or "INFO".
            if (level != null && !level.StartsWith("Inf", StringComparison.OrdinalIgnoreCase))
            {
                output.Write(",\"@l\":");
                JsonValueFormatter.WriteQuotedJsonString(level, output);
            }

            if (exception != null)
            {
                output.Write(",\"@x\":");
                JsonValueFormatter.WriteQuotedJsonString(exception, output);
            }

            if (trace != null)
            {
                output.Write(",\"@tr\":");
                JsonValueFormatter.WriteQuotedJsonString(trace, output);
            }

            if (span != null)
            {
                output.Write(",\"@sp\":");
                JsonValueFormatter.WriteQuotedJsonString(span, output);
            }

            if (start != null)
            {
                output.Write(",\"@st\":\"");
                output.Write(start.Value.ToString("O"));
                output.Write("\"");
            }

            if (parentSpanId != null)
            {
                output.Write(",\"@ps\":");
                JsonValueFormatter.WriteQuotedJsonString(parentSpanId, output);
            }

            if (spanKind != null)
            {
                output.Write(",\"@sk\":");
                JsonValueFormatter.WriteQuotedJsonString(spanKind, output);
            }

            // The names passed are literals with no characters that need JSON escaping. Each
            // helper writes nothing when its collection is null or empty.
            WriteOptionalArrayUnsafe("@sl", tags, output);
            WriteOptionalMapUnsafe("@ra", renderedArray, output);
            WriteOptionalMapUnsafe("@sa", arrayData, output);
            WriteOptionalMapUnsafe("@d", data, output);
            
            foreach (var (k, v) in properties)
            {
                var jsonName = k;
                // A leading '@' is doubled, so "@foo" is written as "@@foo" and cannot clash with
                // an envelope field; empty names are left unchanged.
                if (jsonName.Length > 0 && jsonName[0] == '@') jsonName = '@' + jsonName;

                // The leading comma is valid here because "@t" was always written first.
                output.Write(',');

                // Property name
                JsonValueFormatter.WriteQuotedJsonString(jsonName, output);
                output.Write(':');

                // Property value - safe because serialized values never need escaping
                JsonSerializer.Serialize(output, v);
            }

            // No newline is written, so any separator between events is up to the caller.
            output.Write('}');
        }

        /// <summary>
        /// The name is concatenated without escaping, but keys are escaped and values go through
        /// the shared serializer. An empty or null map adds no text at all.
        /// </summary>
        static void WriteOptionalMapUnsafe(string jsonSafeMapName, IReadOnlyDictionary<string, object> map, TextWriter output)
        {
            if (map == null || map.Count <= 0)
                return;

            output.Write(",\"" + jsonSafeMapName + "\":{");
            // True only before the first entry, so commas appear between entries and never before
            // the first one.
            var delim = true;
            foreach (var (k, v) in map)
            {
                if (!delim)
                    output.Write(',');
                else
                    delim = false;

                JsonValueFormatter.WriteQuotedJsonString(k, output);
                output.Write(':');
                JsonSerializer.Serialize(output, v);
            }

            output.Write('}');
        }

        /// <summary>
        /// Works like the map helper, but each element is a bare serialized value with no key.
        /// </summary>
        static void WriteOptionalArrayUnsafe(string jsonSafeArrayName, IReadOnlyList<object> array, TextWriter output)
        {
            if (array == null || array.Count <= 0)
                return;

            output.Write(",\"" + jsonSafeArrayName + "\":[");
            var delim = true;
            foreach (var v in array)
            {
                if (!delim)
                    output.Write(',');
                else
                    delim = false;

                JsonSerializer.Serialize(output, v);
            }

            output.Write(']');
        }
    }
}
