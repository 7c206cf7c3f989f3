/*
 * Converts a stored StructuredEvent into a SerilogEvent so Serilog's message templates can render
 * it. A missing template, timestamp or property set falls back to an empty template,
 * DateTimeOffset.MinValue or no properties. Per-property renderings are regrouped so each
 * property's value carries its own format-to-text lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Filters;
using Seq.Storage.Structured;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.Storage.Serilog
{
    public static class LogEventExtensions
    {
        static readonly MessageTemplateParser Parser = new MessageTemplateParser();
        static readonly MessageTemplate EmptyTemplate = new MessageTemplate(Enumerable.Empty<MessageTemplateToken>());

        public static SerilogEvent ToSerilogEvent(this StructuredEvent @event)
        {
            Dictionary<string, Dictionary<string, string>> renderingsByProperty = null;
            if (@event.Renderings != null)
            {
                // Each Renderings entry must be a list of dictionaries with "Format" and
                // "Rendering" keys; e.g. one entry {Format:"X", Rendering:"0x1F"} becomes
                // {"X":"0x1F"}. A repeated format within one property makes ToDictionary throw.
                renderingsByProperty = @event.Renderings.ToDictionary(
                    rp => rp.Key,
                    rp => ((IList<object>)rp.Value)
                        .Cast<IDictionary<string, object>>()
                        .ToDictionary(r => (string)r["Format"], r => (string)r["Rendering"]));
            }

            // Key becomes the event id and Hash becomes the message-template hash.
            return new SerilogEvent(
                @event.Key,
                GetTimestamp(@event),
                GetMessageTemplate(@event),
                GetProperties(@event, renderingsByProperty),
                @event.Hash,
                GetLevel(@event),
                @event.Exception);
        }

        private static LogEventLevel GetLevel(StructuredEvent @event)
        {
            return @event.Level;
        }

        static MessageTemplate GetMessageTemplate(StructuredEvent @event)
        {
            if (@event.MessageTemplate == null)
                return EmptyTemplate;

            return Parser.Parse(@event.MessageTemplate);
        }

        static DateTimeOffset GetTimestamp(StructuredEvent @event)
        {
            if (@event.Timestamp == null)
                return DateTimeOffset.MinValue;

            // Parsing uses the current culture and throws FormatException on text it cannot parse.
            return DateTimeOffset.Parse(@event.Timestamp);
        }

        static IEnumerable<LogEventProperty> GetProperties(StructuredEvent @event, Dictionary<string, Dictionary<string, string>> renderingsByProperty)
        {
            // The Select is lazy; the SerilogEvent constructor materializes it with ToArray.
            return @event.Properties == null
                ? Enumerable.Empty<LogEventProperty>()
                : @event.Properties.Select(jp => CreateProperty(jp.Key, jp.Value, renderingsByProperty));
        }

        private static LogEventProperty CreateProperty(string name, object value, Dictionary<string, Dictionary<string, string>> renderings)
        {
            Dictionary<string, string> formats;
            if (renderings == null || !renderings.TryGetValue(name, out formats))
            {
                // An empty lookup makes LogEventPropertyObjectValue fall back to the value's
                // ToString for every format.
                formats = new Dictionary<string, string>();
            }

            return new LogEventProperty(name, new LogEventPropertyObjectValue(value, formats));
        }

        public static MessageTemplateParser MessageTemplateParser => Parser;
    }
}
