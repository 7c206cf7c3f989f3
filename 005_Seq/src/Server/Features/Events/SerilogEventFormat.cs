/*
 * Converts a stored structured event into Serilog parts: a parsed message template, a timestamp,
 * and properties whose values carry per-format renderings. RenderMessage expects those properties
 * and casts each value to LogEventPropertyObjectValue. It turns dictionaries and other collections
 * into Serilog structure and sequence values before rendering the template. A missing template or
 * missing properties give empty results.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Serilog.Events;
using Serilog.Parsing;
using Seq.Storage.Structured;

namespace Seq.Server.Features.Events
{
    public static class SerilogEventFormat
    {
        /// <summary>
        /// Shared template with no tokens, returned for events without a template, so it renders as
        /// empty text.
        /// </summary>
        static readonly MessageTemplate EmptyTemplate = new MessageTemplate(Enumerable.Empty<MessageTemplateToken>());
        public static MessageTemplateParser MessageTemplateParser { get; } = new MessageTemplateParser();

        public static MessageTemplate GetMessageTemplate(StructuredEvent @event)
        {
            if (@event.MessageTemplate == null)
                return EmptyTemplate;

            return MessageTemplateParser.Parse(@event.MessageTemplate);
        }

        public static DateTimeOffset GetTimestamp(StructuredEvent @event)
        {
            // A textual timestamp, parsed together with its offset, takes priority over
            // UtcTimestamp.
            return @event.Timestamp != null ?
                DateTimeOffset.Parse(@event.Timestamp) :
                @event.UtcTimestamp;
        }

        public static IEnumerable<LogEventProperty> GetProperties(StructuredEvent @event)
        {
            if (@event.Properties == null)
                return Enumerable.Empty<LogEventProperty>();

            Dictionary<string, Dictionary<string, string>> renderingsByProperty = null;
            // Each rendering entry maps a property name to an array of records that have Format
            // and Rendering keys; this becomes a per-property lookup from format to text. For
            // example, one record with Format "000" and Rendering "042" gives {"000": "042"}. The
            // casts assume this shape and throw if it differs.
            if (@event.Renderings != null)
                renderingsByProperty = @event.Renderings
                    .ToDictionary(
                        rp => rp.Key,
                        rp => ((object[])rp.Value).Cast<IReadOnlyDictionary<string, object>>().ToDictionary(r => (string)r["Format"], r => (string)r["Rendering"])
                    );

            // Select is lazy, so the properties are created again each time the result is
            // enumerated.
            return @event.Properties
                .Select(jp => CreateProperty(jp.Key, jp.Value, renderingsByProperty));
        }

        static LogEventProperty CreateProperty(string name, object value, Dictionary<string, Dictionary<string, string>> renderings)
        {
            Dictionary<string, string> formats;
            // Properties without renderings get an empty map, so their Render always falls back to
            // ToString.
            if (renderings == null || !renderings.TryGetValue(name, out formats))
                formats = new Dictionary<string, string>();

            return new LogEventProperty(name, new LogEventPropertyObjectValue(value, formats));
        }

        public static string RenderMessage(MessageTemplate messageTemplate, IEnumerable<LogEventProperty> properties)
        {
            // ToDictionary throws if two properties share a name.
            var dict = properties
                .Select(p => CreateRenderableProperty(p.Name, (LogEventPropertyObjectValue)p.Value))
                .ToDictionary(p => p.Name, p => p.Value);
            
            return messageTemplate.Render(dict);
        }

        static LogEventProperty CreateRenderableProperty(string name, LogEventPropertyObjectValue value)
        {
            // Strings are enumerable but stay scalar. Any other non-enumerable value is passed on
            // unchanged and keeps its prerendered formats; only collections are converted.
            if ((value.ObjectValue is string) || !(value.ObjectValue is System.Collections.IEnumerable))
                return new LogEventProperty(name, value);

            return new LogEventProperty(name, CreateRenderablePropertyValue(value.ObjectValue));
        }

        static LogEventPropertyValue CreateRenderablePropertyValue(object value)
        {
            // Dictionaries become structures. A $typeTag entry supplies the type tag and is left
            // out of the members, and nested values are converted recursively. For example,
            // {$typeTag: "Point", X: 1} becomes Point { X: 1 }.
            var dict = value as IReadOnlyDictionary<string, object>;
            if (dict != null)
            {
                object typeTag;
                dict.TryGetValue("$typeTag", out typeTag);
                return new StructureValue(
                    dict.Where(kvp => kvp.Key != "$typeTag").Select(kvp => new LogEventProperty(kvp.Key, CreateRenderablePropertyValue(kvp.Value))),
                    typeTag as string);
            }

            // Null is not enumerable, so it also ends up as a scalar.
            if (value is string || !(value is System.Collections.IEnumerable))
                return new ScalarValue(value);

            // Any other non-string enumerable becomes a sequence of its items, each converted
            // recursively.
            return new SequenceValue(((System.Collections.IEnumerable) value).Cast<object>().Select(CreateRenderablePropertyValue));
        }
    }
}
