/*
 * Converts structured events to and from a compact CLEF-style dictionary serialized by Serializer.
 * Well-known fields are stored under reserved "@" keys: "@i" for event type, "@l" for level, "@x",
 * "@m", "@mt", and "@r" for renderings. User properties that already start with "@" get one extra
 * "@" on write and lose one on read, so they never collide with the reserved keys. Renderings are
 * stored as a plain array matched to the template's formatted tokens by position, and they are
 * rebuilt on read by re-parsing the template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare;
using Flare.Events;
using Flare.MemoryEncoding;
using Serilog.Parsing;

namespace Seq.Migration.Engines.Lmdb.Formatting
{
    static class DocumentFormat
    {
        static readonly HashSet<string> ClefReifiedProperties = new HashSet<string>(new[]
        {
            "@t",
            "@m",
            "@mt",
            "@l",
            "@x",
            "@i",
            "@r"
        });

        static readonly MessageTemplateParser TemplateParser = new MessageTemplateParser();

        public static byte[] EventToClefMinus(StructuredEvent original)
        {
            var doc = new Dictionary<string, object>();
            // Stored as decimal; the reader casts back through decimal to uint, so the two casts
            // must stay in step.
            doc["@i"] = (decimal)original.EventType;
            // Information is the default, so it is omitted from the document and the reader
            // restores it when "@l" is missing.
            if (!string.Equals("Information", original.Level, StringComparison.OrdinalIgnoreCase))
                doc["@l"] = original.Level;
            if (original.Exception != null)
                doc["@x"] = original.Exception;
            if (original.Message != null)
                doc["@m"] = original.Message;
            if (original.MessageTemplate != null)
                doc["@mt"] = original.MessageTemplate;

            if (original.Properties != null)
            {
                foreach (var kvp in original.Properties)
                {
                    // If the original CLEF document contained properties with '@' prefixes, add an extra '@' to ensure
                    // any round-trip CLEF serialization can distinguish them from the reified well-known-properties.
                    if (kvp.Key.StartsWith("@"))
                        doc["@" + kvp.Key] = kvp.Value;
                    else
                        doc[kvp.Key] = kvp.Value;
                }
            }

            if (original.Renderings != null && original.MessageTemplate != null)
            {
                var renderings = TemplateParser.Parse(original.MessageTemplate).Tokens
                    .OfType<PropertyToken>()
                    .Where(pt => pt.Format != null)
                    .Select(pt =>
                    {
                        // Renderings are looked up per property name as an array of dictionaries;
                        // the first entry whose "Format" equals this token's format supplies the
                        // rendering.
                        if (original.Renderings.TryGetValue(pt.PropertyName, out var values) &&
                            values is object[] namedRenderings)
                        {
                            var format = namedRenderings.OfType<IReadOnlyDictionary<string, object>>()
                                .FirstOrDefault(fr => fr.TryGetValue("Format", out var f) && f is string fs && fs == pt.Format);
                            if (format != null && format.TryGetValue("Rendering", out var r) && r is string rendering)
                                return rendering;
                        }

                        // A formatted token without a matching rendering leaves a gap, and a list
                        // with a gap is not written, since reading pairs by position.
                        return null;
                    })
                    .ToArray();

                // Written even when empty, whenever both renderings and a template exist and no
                // formatted token lacks its rendering.
                if (renderings.All(rd => rd != null))
                    doc["@r"] = renderings;
            }

            return Serializer.Serialize(doc);
        }

        /// <summary>
        /// The arrival order and timestamp come from the caller, not from the document.
        /// </summary>
        public static StructuredEvent EventFromClefMinus(byte[] document, long arrivalOrder, DateTime utcTimestamp)
        {
            var root = Serializer.Deserialize(document);

            if (!root.TryGetValue("@t", out var tsObj) ||
                !(tsObj is string))
            {
                utcTimestamp.ToString("o");
            }

            // "@i" is required: a missing key throws, and a value that is not a boxed decimal
            // fails the cast.
            var eventType = (uint)(decimal)root["@i"];

            // A missing or non-string level becomes "Information", mirroring the omission on
            // write.
            var level = root.TryGetValue("@l", out var levelObj)
                ? (levelObj as string ?? "Information")
                : "Information";

            string? exception = null;
            if (root.TryGetValue("@x", out var xObj))
                exception = xObj as string;

            string? message = null;
            if (root.TryGetValue("@m", out var mObj))
                message = mObj as string;

            string? messageTemplate = null;
            if (root.TryGetValue("@mt", out var mtObj))
                messageTemplate = mtObj as string;

            var properties = new Dictionary<string, object>();
            foreach (var p in root)
            {
                if (ClefReifiedProperties.Contains(p.Key))
                    continue;

                // Moving back from `@t` to `t` when a `@@t` is encountered (and other well-known-property names)
                if (p.Key.StartsWith("@"))
                    properties.Add(p.Key.Substring(1), p.Value);
                else
                    properties.Add(p.Key, p.Value);
            }

            IReadOnlyDictionary<string, object>? structuredInlineProperties = null;
            // An event without user properties keeps null rather than an empty schematic
            // dictionary.
            if (properties.Count != 0)
            {
                PropertySchema.FromDictionary(properties, out var schema, out var dynamicProperties);
                structuredInlineProperties = new SchematicProperties(schema, dynamicProperties);
            }

            IReadOnlyDictionary<string, object>? renderings = null;
            if (root.TryGetValue("@r", out var rO))
            {
                if (rO is object[] rArr && messageTemplate != null)
                {
                    // The template is parsed again and its formatted tokens are paired with the
                    // stored array by position; Zip stops at the shorter sequence. For example,
                    // template "{A:x} {B} {A:y}" with ["1","2"] gives A mapped to [{Format x,
                    // Rendering 1}, {Format y, Rendering 2}], since B has no format and grouping
                    // collects both A entries.
                    renderings = TemplateParser.Parse(messageTemplate).Tokens
                        .OfType<PropertyToken>()
                        .Where(pt => pt.Format != null)
                        .Zip(rArr, (pt, rd) => new {pt.PropertyName, pt.Format, Rendering = rd})
                        .GroupBy(g => g.PropertyName)
                        .ToDictionary(g => g.Key, g =>
                            (object)g.Select(fr =>
                                    new Dictionary<string, object>
                                    {
                                        ["Format"] = fr.Format!,
                                        ["Rendering"] = fr.Rendering
                                    })
                                .ToArray());
                }
            }

            var encoded = new StructuredEvent(arrivalOrder, utcTimestamp, eventType, level, exception,
                message, messageTemplate, structuredInlineProperties, renderings);
            return encoded;
        }
    }
}
