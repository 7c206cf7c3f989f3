/*
 * Encodes a StructuredEvent as a JSON object and decodes it back. Event type, level, exception,
 * message and template go under fixed @ keys, and user properties whose names start with @ gain a
 * second @ so they cannot clash. Formatted renderings are stored as a bare array whose order
 * matches the formatted property tokens in the template. Decoding reverses each step, re-parsing
 * the template to pair renderings with property names. Arrival order and timestamp are not stored
 * in the document and come from the caller.
 */
using StructuredEvent = Seq.Engine.Structured.StructuredEvent;
using Seq.Engine.Events;
using Seq.Engine.MemoryEncoding;
using Serilog.Parsing;

namespace Seq.Engine.Storage.Formatting;

public static class DocumentFormat
{
    static readonly string[] ClefReifiedProperties = { "@t", "@m", "@mt", "@l", "@x", "@i", "@r" };
    static readonly MessageTemplateParser TemplateParser = new();

    public static byte[] EventToClefMinus(StructuredEvent original)
    {
        var document = new Dictionary<string, object>();
        // Stored as decimal because Serializer reads every number back as decimal, and decoding
        // casts through decimal to uint.
        document["@i"] = (decimal) original.EventType!;

        // Information is the default level, so it's omitted from the document.
        if (!string.IsNullOrWhiteSpace(original.Level) &&
            !string.Equals("Information", original.Level, StringComparison.OrdinalIgnoreCase))
        {
            document["@l"] = original.Level;
        }

        if (original.Exception != null)
            document["@x"] = original.Exception;

        if (original.Message != null)
            document["@m"] = original.Message;

        if (original.MessageTemplate != null)
            document["@mt"] = original.MessageTemplate;

        if (original.Properties != null)
        {
            foreach (var (key, value) in original.Properties)
            {
                // For example, a property @id is stored as @@id; decoding strips one @ and
                // restores @id.
                if (key.StartsWith("@"))
                    document["@" + key] = value;
                else
                    document[key] = value;
            }
        }

        // Example: template {A:x} {B} {A:y} keeps only A:x and A:y, giving two entries that each
        // hold the rendering whose Format matches.
        if (original.Renderings != null && original.MessageTemplate != null)
        {
            // We need to store each distinct format, with one set for each property.
            var renderings = TemplateParser.Parse(original.MessageTemplate).Tokens
                .OfType<PropertyToken>()
                .Where(pt => pt.Format != null)
                .Select(pt =>
                {
                    // A property's renderings must be an object array of dictionaries with string
                    // Format and Rendering entries. Any other shape yields null, which leaves @r
                    // out entirely.
                    if (!original.Renderings.TryGetValue(pt.PropertyName, out var renderingsForProperty) ||
                        renderingsForProperty is not object[] renderingsForPropertyArray)
                        return null;

                    var formatRendering = renderingsForPropertyArray
                        .OfType<IReadOnlyDictionary<string, object>>()
                        .FirstOrDefault(bf =>
                            bf.TryGetValue("Format", out var format) &&
                            format is string fs &&
                            fs == pt.Format);

                    if (formatRendering == null ||
                        !formatRendering.TryGetValue("Rendering", out var rendering) ||
                        rendering is not string rs)
                        return null;

                    return rs;
                })
                .ToArray();

            // The order of this array is the only link back to property names, and
            // EventFromClefMinus depends on it by matching entries to the formatted tokens in
            // turn, so a list with a gap is not stored.
            if (renderings.All(rd => rd != null))
                document["@r"] = renderings;
        }

        return Serializer.Serialize(document);
    }

    public static StructuredEvent EventFromClefMinus(
        Span<byte> document,
        long arrivalOrder,
        DateTime utcTimestamp)
    {
        return EventFromClefMinus(Serializer.Deserialize(document), arrivalOrder, utcTimestamp);
    }

    public static StructuredEvent EventFromClefMinus(
        IReadOnlyDictionary<string, object> document,
        long arrivalOrder,
        DateTime utcTimestamp)
    {
        // A missing @i throws KeyNotFoundException, and a value outside uint range throws
        // OverflowException.
        var eventType = (uint)(decimal) document["@i"];

        string level;
        // An absent or non-string level falls back to Information, matching its omission when
        // encoding.
        if (document.TryGetValue("@l", out var levelRaw))
            level = levelRaw as string ?? "Information";
        else
            level = "Information";

        string? exception = null;
        if (document.TryGetValue("@x", out var exceptionRaw))
            exception = exceptionRaw as string;

        string? template = null;
        if (document.TryGetValue("@mt", out var templateRaw))
            template = templateRaw as string;

        string? message = null;
        // The template stands in only when @m exists but is not a string, such as a JSON null; an
        // absent @m leaves the message null.
        if (document.TryGetValue("@m", out var messageRaw))
            message = messageRaw as string ?? template;

        // This populates the dictionary twice, which is wasteful and a bit grim, but this work happens
        // ephemerally, so it shouldn't show up as a memory abuse anywhere...
        var unreified = new Dictionary<string, object>();
        foreach (var (key, value) in document)
        {
            // The escaped key @@id passes this filter and is added as @id; any other unlisted
            // single-@ key, such as @foo, loses its @ and becomes foo.
            if (!ClefReifiedProperties.Contains(key))
                unreified.Add(key.StartsWith("@") ? key.Substring(1) : key, value);
        }

        IReadOnlyDictionary<string, object>? properties = null;
        // An event without user properties gets null rather than an empty set.
        if (unreified.Count != 0)
        {
            PropertySchema.FromDictionary(unreified, out var schema, out var values);
            properties = new SchematicProperties(schema, values);
        }

        IReadOnlyDictionary<string, object>? renderings = null;
        if (document.TryGetValue("@r", out var renderingsRaw))
        {
            // Renderings are rebuilt only when a template exists, since the array alone carries no
            // property names.
            if (renderingsRaw is object[] oav && template != null)
            {
                var templateTokens = TemplateParser.Parse(template).Tokens
                    .OfType<PropertyToken>()
                    .Where(pt => pt.Format != null)
                    .ToArray();

                var formatRenderings = new PropertyRendering[oav.Length];
                var i = 0;
                // Tokens and array entries pair up in order, and the loop stops when either runs
                // out. Unpaired slots stay at their default with a null PropertyName, and the loop
                // below skips them.
                for (var p = 0; p < templateTokens.Length && i < oav.Length; ++p)
                {
                    if (templateTokens[p] is not PropertyToken pt ||
                        pt.Format == null)
                        continue;

                    var rendering = oav[i];
                    formatRenderings[i] = new PropertyRendering
                    {
                        PropertyName = pt.PropertyName,
                        Format = pt.Format,
                        Rendering = rendering
                    };

                    ++i;
                }

                var d = new Dictionary<string, object>(formatRenderings.Length);

                for (var index = 0; index < formatRenderings.Length; index++)
                {
                    var fr = formatRenderings[index];
                    if (fr.PropertyName is { } propName)
                    {
                        // A property formatted twice collects both: A:x then A:y gives A mapped to
                        // an array of two Format and Rendering dictionaries in template order.
                        // Through array covariance, that array also passes the object[] and
                        // IReadOnlyDictionary checks in EventToClefMinus.
                        if (d.TryGetValue(propName, out var curr) &&
                            curr is Dictionary<string, object>[] rs)
                            d[propName] = rs.Concat(new[]
                            {
                                new Dictionary<string, object>
                                {
                                    ["Format"] = fr.Format,
                                    ["Rendering"] = fr.Rendering
                                }
                            }).ToArray();
                        else
                            d.Add(propName, new[]
                            {
                                new Dictionary<string, object>
                                {
                                    ["Format"] = fr.Format,
                                    ["Rendering"] = fr.Rendering
                                }
                            });
                    }
                }

                renderings = d;
            }
        }

        // Arrival order and timestamp come from the caller, not from the document.
        return new StructuredEvent(arrivalOrder,
            utcTimestamp,
            eventType,
            level,
            exception,
            message,
            template,
            properties,
            renderings);
    }
}

/// <summary>
/// Holds one decoded rendering before grouping by property name; a default instance has a null
/// PropertyName.
/// </summary>
struct PropertyRendering
{
    public string? PropertyName { get; set; }

    public string? Format { get; set; }

    public object? Rendering { get; set; }
}
