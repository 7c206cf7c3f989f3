/*
 * Converts a StructuredEvent to and from a compact CLEF-style document. EventToClefMinus gathers
 * the reified fields under @-keys, escapes user properties that start with "@", keeps only
 * formatted renderings, and passes the dictionary to Serializer. EventFromClefMinus reverses each
 * of these steps and restores the values the writer left out because they equal defaults. The two
 * methods must change together: each omission, key escape and positional rendering list on the
 * write side has a matching rule on the read side, and both parse the message template with the
 * same shared parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Flare.Events;
using Serilog.Events;
using Serilog.Parsing;
using Flare.Events.MemoryEncoding;

namespace Flare.Storage.Native.Formatting
{
    using Key = Flare.Native.Key;

    // Notes:
    //  1. We're not concerned here with the performance of this code, since for sure it allocates slabs
    //     of memory that should be cached. This will be used directly in the native store only.

    static class DocumentFormat
    {
        /// <summary>
        /// Keys that EventFromClefMinus pulls into dedicated event fields. When properties are
        /// rebuilt these keys are skipped, and any other @-key is treated as an escaped user
        /// property.
        /// </summary>
        static readonly string[] ClefReifiedProperties =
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

        // No version prefix; no F prefix
        public static byte[] EventToClefMinus(StructuredEvent original)
        {
            var forAssets = new Dictionary<string, object>();

            // The timestamp is left out when it parses as a zero-offset time, and a string with no
            // offset counts as UTC. The reader then substitutes the store's UTC timestamp in
            // round-trip "o" form. An unparsable or offset value, such as one ending "+10:00", is
            // kept verbatim.
            if (!DateTimeOffset.TryParse(
                original.Timestamp,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var timestamp) ||
                timestamp.Offset != TimeSpan.Zero)
            {
                // Don't offset; catch it when reading from the store.
                forAssets["@t"] = original.Timestamp;
            }

            // Always written, because the reader indexes @i directly and casts it back through
            // decimal to uint.
            forAssets["@i"] = (decimal)original.Hash;

            // Information is the reader's default, so it is omitted. The match ignores case, so a
            // stored "information" reads back as "Information".
            if (!string.Equals(LogEventLevel.Information.ToString(), original.Level, StringComparison.OrdinalIgnoreCase))
            {
                forAssets["@l"] = original.Level;
            }

            if (original.Exception != null)
            {
                forAssets["@x"] = original.Exception;
            }

            if (original.RenderedMessage != null)
            {
                forAssets["@m"] = original.RenderedMessage;
            }

            if (original.MessageTemplate != null)
            {
                forAssets["@mt"] = original.MessageTemplate;
            }

            if (original.Properties != null)
            {
                foreach (var propertyValue in original.Properties)
                {
                    // Want to ensure that we only have a single "Form" of the @-property CLEF representation. This means
                    // that for "weird" data, such as native event-stream data with "@@1", the value of the property is
                    // always considered a literal.
                    if (propertyValue.Key.StartsWith("@"))
                    {
                        // Escaping adds one "@", so "@foo" is stored as "@@foo" and can't collide
                        // with the reified keys. The reader strips exactly one "@".
                        forAssets["@" + propertyValue.Key] = propertyValue.Value;
                    }
                    else
                    {
                        forAssets[propertyValue.Key] = propertyValue.Value;
                    }
                }
            }

            if (original.Renderings != null && original.MessageTemplate != null)
            {
                // We preserve only emitted renderings, since these can't be derived otherwise.
                var targetArray = TemplateParser.Parse(original.MessageTemplate).Tokens
                    .OfType<PropertyToken>()
                    .Where(pt => pt.Format != null)
                    .Select(pt =>
                    {
                        // Renderings map a property name to an object[] of dictionaries, each
                        // holding "Format" and "Rendering". The entry whose Format equals this
                        // token's format is chosen, so one property used twice with different
                        // formats fills two array slots.
                        if (original.Renderings.TryGetValue(pt.PropertyName, out var raw) &&
                            raw is object[] dicts)
                        {
                            var match = dicts.OfType<IReadOnlyDictionary<string, object>>()
                                .FirstOrDefault(d => d.TryGetValue("Format", out var fo) && fo is string fos && fos == pt.Format);

                            if (match != null && match.TryGetValue("Rendering", out var rs) && rs is string rss)
                            {
                                return rss;
                            }
                        }

                        // A token with no matching rendering leaves a gap; since reading pairs renderings
                        // with tokens by position, a list with a gap is not stored.
                        return null;
                    })
                    .ToArray();

                // Example: the template "{A:x} {B} {A:y}" yields two slots, and if either slot is
                // null, @r is omitted entirely. A template with no formatted tokens gives an empty
                // array, which All accepts, so an empty @r is stored.
                if (targetArray.All(rd => rd != null))
                {
                    forAssets["@r"] = targetArray;
                }
            }

            return Serializer.Serialize(forAssets);
        }

        public static StructuredEvent EventFromClefMinus(
            Span<byte> document,
            long arrivalOrder,
            DateTime utcTimestamp,
            SharedAssets shared)
        {
            var fromAssets = Serializer.Deserialize(document, shared);

            // A missing @t means the writer saw a UTC timestamp, so it is rebuilt from
            // utcTimestamp in round-trip format.
            var timestamp = fromAssets.TryGetValue("@t", out var rawTimestamp) && rawTimestamp is string s
                ? s
                : utcTimestamp.ToString("o");

            var hash = (uint)(decimal)fromAssets["@i"];

            // An absent or non-string level falls back to Information, mirroring the writer's
            // omission.
            var level = fromAssets.TryGetValue("@l", out var rawLevel) ? (rawLevel as string ?? LogEventLevel.Information.ToString()) : LogEventLevel.Information.ToString();

            string exception = null;
            if (fromAssets.TryGetValue("@x", out var rawException))
            {
                exception = rawException as string;
            }

            string renderedMessage = null;
            if (fromAssets.TryGetValue("@m", out var rawMessage))
            {
                renderedMessage = rawMessage as string;
            }

            string messageTemplate = null;
            if (fromAssets.TryGetValue("@mt", out var rawMessageTemplate))
            {
                messageTemplate = rawMessageTemplate as string;
            }

            Dictionary<string, object> flatProperties = new Dictionary<string, object>();
            foreach (var item in fromAssets)
            {
                if (ClefReifiedProperties.Contains(item.Key))
                {
                    // Only one value, we've extracted it.
                }
                else
                {
                    // Strips the single escape "@" that the writer added, so "@@foo" becomes
                    // "@foo".
                    if (item.Key.StartsWith("@"))
                    {
                        flatProperties.Add(item.Key.Substring(1), item.Value);
                    }
                    else
                    {
                        flatProperties.Add(item.Key, item.Value);
                    }
                }
            }

            IReadOnlyDictionary<string, object> properties = null;
            if (flatProperties.Count != 0)
            {
                // Properties are split into a schema and values. When shared is given, its Schema
                // result replaces the freshly built schema unless that result is null.
                PropertySchema.FromDictionary(flatProperties, out var schema, out var values);
                properties = new SchematicProperties(shared?.Schema(schema) ?? schema, values);
            }

            IReadOnlyDictionary<string, object> renderings = null;
            if (fromAssets.TryGetValue("@r", out var rawRenderings) &&
                rawRenderings is object[] targetArray &&
                messageTemplate != null)
            {
                var tokens = TemplateParser.Parse(messageTemplate).Tokens.OfType<PropertyToken>().ToArray();

                var filteredRenderings = new PropertyRendering[targetArray.Length];
                int nextw = 0;
                // Pairs stored renderings with formatted tokens by position, in the same order the
                // writer used. nextw guards against the template having more formatted tokens than
                // stored renderings. When there are fewer tokens than renderings, the trailing
                // slots keep a null PropertyName and are skipped below.
                for (int i = 0; i < tokens.Length; ++i)
                {
                    if (tokens[i] is PropertyToken pt && pt.Format != null && nextw < targetArray.Length)
                    {
                        var rendering = targetArray[nextw];
                        filteredRenderings[nextw] = new PropertyRendering()
                        {
                            PropertyName = pt.PropertyName,
                            Format = pt.Format,
                            Rendering = rendering
                        };
                        nextw++;
                    }
                }

                // Regroups the positional list into the name-keyed shape EventToClefMinus reads:
                // one array of Format/Rendering dictionaries per property. Array covariance lets
                // these arrays pass the writer's object[] test. Example: @r ["1","2"] with "{A:x}
                // {B} {A:y}" gives A → [{x,"1"},{y,"2"}].
                var aggregateRenderings = new Dictionary<string, object>(filteredRenderings.Length);
                for (int i = 0; i < filteredRenderings.Length; ++i)
                {
                    var rendering = filteredRenderings[i];
                    if (rendering.PropertyName != null)
                    {
                        if (aggregateRenderings.TryGetValue(rendering.PropertyName, out var aggExisting) &&
                            aggExisting is Dictionary<string, object>[] aggExistingDict)
                        {
                            aggregateRenderings[rendering.PropertyName] = aggExistingDict
                                .Concat(new[] { new Dictionary<string, object> { ["Format"] = rendering.Format, ["Rendering"]= rendering.Rendering } })
                                .ToArray();
                        }
                        else
                        {
                            aggregateRenderings.Add(rendering.PropertyName, new[] { new Dictionary<string, object> { ["Format"] = rendering.Format, ["Rendering"] = rendering.Rendering } });
                        }
                    }
                }

                renderings = aggregateRenderings;
            }

            return new StructuredEvent(arrivalOrder, utcTimestamp, hash, timestamp, level, exception, renderedMessage, messageTemplate, properties, renderings);
        }
    }

    /// <summary>
    /// One stored rendering paired with its token. A default value, with a null PropertyName, marks
    /// an unused slot.
    /// </summary>
    struct PropertyRendering
    {
        public string PropertyName { get; set; }
        public string Format { get; set; }
        public object Rendering { get; set; }
    }
}
