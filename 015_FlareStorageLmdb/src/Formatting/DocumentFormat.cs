using Serilog.Parsing;

using Flare.Events;
using Flare.Events.MemoryEncoding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Flare.Storage.Lmdb.Formatting
{
    // 5.0.3115 introduces CLEF- as the basis for stored event docs.
    //
    // CLEF- is an extension of CLEF (Compact Log Event Format) that uses the '-' sign in place
    // of an 'e' in '@mt' and '@r', indicating that the 'string' schemas of the original
    // MessageTemplate and Renderings have been wholly replaced by SchematicValues. A reader must
    // deformat properties according to the 'schemae' produced by parsing the '@mt'.
    //
    // In theory we should be able to migrate to a collection-backed 'renderings' representation
    // from an auxiliary .NET or Python library. Until we have listeners wanting to write stored
    // events from those runtimes we'll live with the ability to accept only compatible documents
    // produced by this listener.
    //
    // Guarantees:
    //
    // 1. `r` and `@r` will be written only if the originating `@mt` key is present, but `@mt` can
    //    be present alone
    // 2. If `@r` is present, all of the format keys in the `@mt` will be found in its objects

    static class DocumentFormat
    {
        /// <summary>
        /// These keys are the document's own fields. Every other key in a stored document is an
        /// event property.
        /// </summary>
        static readonly HashSet<string> ClefReifiedProperties = new HashSet<string>()
        {
            "@t",
            "@m",
            "@mt",
            "@l",
            "@x",
            "@i",
            "@r"
        };

        static readonly MessageTemplateParser TemplateParser = new MessageTemplateParser();

        public static byte[] EventToClefMinus(StructuredEvent original)
        {
            var clef = new Dictionary<string, object>();

            // The timestamp is dropped only when it parses and is UTC. The reader then substitutes
            // utcTimestamp in round-trip ("o") form, so any other offset, or unparseable text,
            // must be kept verbatim.
            if (!DateTimeOffset.TryParse(original.Timestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var ts) || ts.Offset != TimeSpan.Zero)
            {
                // A slightly reduced document size...
                clef["@t"] = original.Timestamp;
            }

            // The hash is stored as a decimal, and the reader casts it back through decimal to
            // uint, so both sides must agree on this type.
            clef["@i"] = (decimal)original.Hash;

            // An absent @l means "Information" on read, so writing that level would only add
            // bytes.
            if (!"Information".Equals(original.Level, StringComparison.OrdinalIgnoreCase)) // LEAK: No direct support for custom level sets in CLEF
            {
                clef["@l"] = original.Level;   
            }

            if (original.Exception != null)
            {
                // LEAK: Flare doesn't actually determine whether to compact exceptions
                clef["@x"] = original.Exception;
            }

            if (original.RenderedMessage != null)
            {
                clef["@m"] = original.RenderedMessage;
            }

            if (original.MessageTemplate != null)
            {
                clef["@mt"] = original.MessageTemplate;
            }

            if (original.Properties != null)
            {
                foreach(var kv in original.Properties)
                {
                    // CLEF- prefixes reserved system keys in event data dictionaries with '@' too.
                    if (kv.Key.StartsWith("@"))
                    {
                        // A user key that already starts with '@' gains a second '@', so "@x" is
                        // stored as "@@x" and cannot collide with the reserved "@x". The reader
                        // strips exactly one '@'.
                        clef["@"+kv.Key] = kv.Value;
                    }
                    else
                    {
                        clef[kv.Key] = kv.Value;
                    }
                }
            }

            // Renderings are written only alongside a template, because without @mt the reader has
            // no tokens to pair them with.
            if (original.Renderings != null && original.MessageTemplate != null)
            {
                // Only formatted tokens are kept, in template order, so the reader can pair each
                // stored string with a token by position alone. For "{A:x} {B} {A:y}" the tokens
                // are A:x and A:y, so @r holds two strings and B adds nothing.
                var renderings = TemplateParser.Parse(original.MessageTemplate).Tokens.OfType<PropertyToken>().Where(pt => pt.Format != null)
                    .Select(pt =>
                    {
                        if (original.Renderings.TryGetValue(pt.PropertyName, out var rs))
                        {
                            if (rs is object[] frs)
                            {
                                var frd = frs.OfType<IReadOnlyDictionary<string, object>>().FirstOrDefault(d =>
                                    d.TryGetValue("Format", out var fo) && fo is string fs &&
                                    fs == pt.Format);

                                if (frd != null && frd.TryGetValue("Rendering", out var r) && r is string s) return s;
                            }
                        }

                        return null;
                    }).ToArray();

                // A list with a gap would pair later strings with earlier tokens, so it is not stored.
                if (renderings.All(rd => rd != null))
                {
                    clef["@r"] = renderings;
                }
            }

            return Serializer.Serialize(clef);
        }

        public static StructuredEvent EventFromClefMinus(byte[] document, long arrivalOrder, DateTime utcTimestamp, SharedAssets shared)
        {
            IReadOnlyDictionary<string, object> clef = Serializer.Deserialize(document, shared);

            // This restores the timestamp omitted by the writer.
            var timestamp = clef.TryGetValue("@t", out var t0) && t0 is string s0 ? s0 : utcTimestamp.ToString("o");
            var hash = (uint)(decimal)clef["@i"];
            // A missing or non-string level falls back to the default omitted by the writer.
            var level = clef.TryGetValue("@l", out var s1) ? (s1 as string ?? "Information") : "Information";
            string exception = null;
            if (clef.TryGetValue("@x", out var s2))
            {
                exception = s2 as string;
            }
            string renderedMessage = null;
            if (clef.TryGetValue("@m", out var s3))
            {
                renderedMessage = s3 as string;
            }
            string messageTemplate = null;
            if (clef.TryGetValue("@mt", out var s4))
            {
                messageTemplate = s4 as string;
            }

            var properties = new Dictionary<string, object>();
            foreach (var kv in clef)
            {
                // Reserved keys are skipped before the prefix is stripped, so a stored "@@t" still
                // comes back as the user property "@t".
                if (ClefReifiedProperties.Contains(kv.Key))
                {
                    continue;
                }

                if (kv.Key.StartsWith("@"))
                {
                    properties.Add(kv.Key.Substring(1), kv.Value);
                }
                else
                {
                    properties.Add(kv.Key, kv.Value);
                }
            }

            IReadOnlyDictionary<string, object> outputProperties = null;
            // An event with no properties gets null rather than an empty dictionary.
            if (properties.Count != 0)
            {
                PropertySchema schema;
                object[] values;
                PropertySchema.FromDictionary(properties, out schema, out values);
                // When shared assets are given, an equal schema is taken from them so that events
                // can reuse one instance.
                outputProperties = new SchematicProperties(shared?.Schema(schema) ?? schema, values);
            }

            IReadOnlyDictionary<string, object> renderings = null;
            if (clef.TryGetValue("@r", out var crs))
            {
                if (crs is object[] rs && messageTemplate != null)
                {
                    // This pairs by position with the writer's order, and Zip stops at the shorter
                    // sequence. Grouping then rebuilds one Format/Rendering array per property,
                    // e.g. A -> [{x, ...}, {y, ...}].
                    renderings = TemplateParser.Parse(messageTemplate).Tokens.OfType<PropertyToken>().Where(pt => pt.Format != null)
                        .Zip(rs, (pt, rd) => new { PropertyName = pt.PropertyName, Format = pt.Format, Rendering = rd })
                        .GroupBy(g => g.PropertyName)
                        .ToDictionary(g => g.Key, g => (object)g.Select(fr => new Dictionary<string, object>{
                                { "Format", fr.Format },
                                { "Rendering", fr.Rendering }}).ToArray());
                }
            }
                
            return new StructuredEvent(
                arrivalOrder, 
                utcTimestamp,
                hash,
                timestamp,
                level,
                exception,
                renderedMessage,
                messageTemplate,
                outputProperties,
                renderings);
        }
    }
}
