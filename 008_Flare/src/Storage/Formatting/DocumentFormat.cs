/*
 * Converts structured events to and from a CLEF-style dictionary that is serialized to bytes for
 * storage. On write, the event type, any non-default level, exception, message, template and
 * properties become keys; names starting with '@' are reserved for these reified fields, so a user
 * property that already starts with '@' gets one more '@'. Formatted renderings are flattened into
 * an '@r' list that follows the template's formatted property tokens. On read, the reified keys
 * are unpacked, each other key loses one leading '@', and '@r' is paired back in the same token
 * order, so both directions must parse the template the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare.Events;
using Flare.MemoryEncoding;
using Serilog.Parsing;

namespace Flare.Storage.Formatting;

public static class DocumentFormat
{
    // These are the event properties with special meaning in CLEF.
    static readonly string[] ClefReifiedProperties = new[]
    {
        "@t", "@m", "@mt", "@l", "@x", "@i", "@r"
    };

    static readonly MessageTemplateParser TemplateParser = new();

    // Converts a Flare event back to CLEF; properties with significance to ingestion
    // are prefixed with '@' rather than artificially nested under an object key.
    public static byte[] EventToClefMinus(StructuredEvent original)
    {
        var surface = new Dictionary<string, object>();
        // Stored as decimal because the reader unboxes '@i' as decimal before narrowing it to
        // uint.
        surface["@i"] = (decimal)original.EventType;

        // Level is separated out by CLEF, so that it can be stored compressed, etc.
        if (!string.IsNullOrWhiteSpace(original.Level) &&
            !string.Equals("Information", original.Level, StringComparison.OrdinalIgnoreCase))
        {
            surface["@l"] = original.Level;
        }

        if (original.Exception != null)
            surface["@x"] = original.Exception;

        if (original.Message != null)
            surface["@m"] = original.Message;

        if (original.MessageTemplate != null)
            surface["@mt"] = original.MessageTemplate;

        if (original.Properties != null)
        {
            foreach (var (key, value) in original.Properties)
            {
                // Escaping keeps user keys apart from reified ones, e.g. a property "@i" is stored
                // as "@@i" and cannot overwrite the event type.
                if (key.StartsWith("@"))
                    surface["@" + key] = value;
                else
                    surface[key] = value;
            }
        }

        // A little ugliness to be able to retrieve rendering properties in a query.
        if (original.Renderings != null && original.MessageTemplate != null)
        {
            // Only property tokens that carry a format produce an '@r' entry, in the order they
            // appear in the template.
            var tokens = TemplateParser.Parse(original.MessageTemplate).Tokens.OfType<PropertyToken>();
            var orderedFormats = tokens.Where(pt => pt.Format != null).Select(pt =>
            {
                // Renderings are expected as an array of dictionaries holding "Format" and
                // "Rendering"; any other shape yields null for this token.
                if (original.Renderings.TryGetValue(pt.PropertyName, out var o))
                {
                    if (o is object[] rendered)
                    {
                        // A property can be rendered with several formats, so the entry whose
                        // format matches this token is chosen, e.g. token {A:x} takes the "x"
                        // rendering of A.
                        var first = rendered.OfType<IReadOnlyDictionary<string, object>>().FirstOrDefault(bf =>
                            bf.TryGetValue("Format", out var format) && format is string s &&
                            s == pt.Format);
                        if (first != null && first.TryGetValue("Rendering", out var r) && r is string rs)
                        {
                            return rs;
                        }
                    }
                }

                return null;
            }).ToArray();
            // Reading pairs renderings with tokens by position, so a list with a gap is not stored.
            if (orderedFormats.All(rd => rd != null))
                surface["@r"] = orderedFormats;
        }

        return Serializer.Serialize(surface);
    }

    // Converts a stored event document back into a structured event.
    public static StructuredEvent EventFromClefMinus(
        Span<byte> document,
        long arrivalOrder,
        DateTime utcTimestamp,
        SharedAssets? shared)
    {
        var surface = Serializer.Deserialize(document, shared);
        return EventFromClefMinus(surface, arrivalOrder, utcTimestamp, shared);
    }


    // Converts a stored event document back into a structured event.
    public static StructuredEvent EventFromClefMinus(
        IReadOnlyDictionary<string, object> document,
        long arrivalOrder,
        DateTime utcTimestamp,
        SharedAssets? shared)
    {
        // '@i' is read without a presence check, and unboxing requires the stored value to be a
        // decimal, matching how the writer stores it.
        var type = (uint)(decimal)document["@i"];

        // A missing or non-string level becomes "Information", the value the writer leaves out.
        var level = document.TryGetValue("@l", out var l) ? l as string ?? "Information" : "Information";

        string? exception = null;
        string? messageTemplate = null;

        if (document.TryGetValue("@x", out var x))
            exception = x as string;

        if (document.TryGetValue("@mt", out var mt))
            messageTemplate = mt as string;

        string? message = null;
        // A non-string '@m' falls back to the template; an absent '@m' leaves the message null.
        if (document.TryGetValue("@m", out var m))
            message = m as string ?? messageTemplate;

        // All other properties are restored, dropping one escaping '@' prefix.
        var restoredProperties = new Dictionary<string, object>();
        // The reified check runs on the stored key, so "@@i" is not treated as the event type and
        // is restored as the property "@i".
        foreach (var (key, value) in document)
            if (!ClefReifiedProperties.Contains(key))
                restoredProperties.Add(key.StartsWith("@") ? key[1..] : key, value);

        SchematicProperties? structuredEventProperties = null;

        if (restoredProperties.Count != 0)
        {
            PropertySchema.FromDictionary(restoredProperties, out var schema, out var values);
            structuredEventProperties = new SchematicProperties(shared?.Schema(schema) ?? schema, values);
        }

        IReadOnlyDictionary<string, object>? renderings = null;
        if (document.TryGetValue("@r", out var o) &&
            o is object[] orderedRenders &&
            messageTemplate != null)
        {
            // Formatted tokens are walked in template order, and the i-th one takes the i-th
            // stored rendering, stopping when either list runs out.
            var tokens = (MessageTemplateToken[])TemplateParser.Parse(messageTemplate).Tokens;
            var allRenderings = new PropertyRendering[orderedRenders.Length];
            var i = 0;
            for (var ti = 0; ti < tokens.Length && i < orderedRenders.Length; ++ti)
            {
                if (tokens[ti] is not PropertyToken pt || pt.Format == null)
                    continue;

                var rendering = orderedRenders[i];
                allRenderings[i] = new PropertyRendering()
                    {PropertyName = pt.PropertyName, Format = pt.Format, Rendering = rendering};
                ++i;
            }

            // Renderings are grouped by property name. For example, template "{A:x} {B:y} {A:z}"
            // with '@r' ["1","2","3"] gives A: [{x,1},{z,3}] and B: [{y,2}].
            var readOnly = new Dictionary<string, object>(allRenderings.Length);
            for (var ai = 0; ai < allRenderings.Length; ++ai)
            {
                var ar = allRenderings[ai];
                // Entries that received no property name during the token walk are skipped.
                if (ar.PropertyName == null)
                    continue;

                // A repeated name gets its new format appended to the existing array, keeping the
                // array-of-dictionaries shape the writer reads.
                if (readOnly.TryGetValue(ar.PropertyName, out var value))
                {
                    if (value is Dictionary<string, object>[] alreadyMultiple)
                    {
                        readOnly[ar.PropertyName] = alreadyMultiple.Concat(new[]
                        {
                            new Dictionary<string, object> { ["Format"] = ar.Format, ["Rendering"] = ar.Rendering },
                        }).ToArray();
                        continue;
                    }
                }

                readOnly.Add(ar.PropertyName,
                    new[] { new Dictionary<string, object> { ["Format"] = ar.Format, ["Rendering"] = ar.Rendering } });
            }

            renderings = readOnly;
        }

        return new StructuredEvent(arrivalOrder, utcTimestamp, type, level, exception, message, messageTemplate,
            structuredEventProperties, renderings);
    }
}
