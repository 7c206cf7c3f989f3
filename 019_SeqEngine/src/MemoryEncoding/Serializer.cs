/*
 * Converts between UTF-8 JSON bytes and in-memory values. Dictionaries and JObjects are written
 * compactly with decimals emitted as exact text. Reading turns JSON objects into string-keyed
 * read-only dictionaries, arrays into object arrays, and integers into decimal, or into their
 * digit strings when too large. Deserialize and DeserializeValue set up a reader that leaves dates
 * as strings and reads floats as decimal, then hand it to ReadValue. ReadValue recurses through
 * ReadObject, ReadProperty and ReadArray, and each call leaves the reader on the last token it
 * consumed. DeserializeValue first tries cheap byte checks for literals and short integers.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Engine.MemoryEncoding;

public static class Serializer
{
    /// <summary>
    /// Boxed once so the literal fast paths in DeserializeValue hand back the same objects instead
    /// of boxing a new bool on each call.
    /// </summary>
    static readonly object InternedTrueValue = true, InternedFalseValue = false;
    /// <summary>
    /// No byte-order mark is written, so serialized documents start directly with the JSON, and
    /// with throwOnInvalidBytes false invalid text is replaced rather than throwing.
    /// </summary>
    static readonly Encoding UTF8 = new UTF8Encoding(false, false);

    /// <summary>
    /// Shared by the dictionary overload of Serialize; the converter makes decimal values keep
    /// their exact text.
    /// </summary>
    static readonly JsonSerializer WriteSerializer = new()
    {
        Converters = { new PreciseDecimalWriteConverter() }
    };

    public static byte[] Encode(string document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        return UTF8.GetBytes(document);
    }

    public static string Decode(byte[] documentBytes)
    {
        if (documentBytes == null) throw new ArgumentNullException(nameof(documentBytes));
        return UTF8.GetString(documentBytes);
    }

    public static byte[] Serialize(IReadOnlyDictionary<string, object?> document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));

        var bytes = new MemoryStream();
        var textWriter = new StreamWriter(bytes, UTF8);
        // With FloatFormatHandling.String, double NaN or Infinity values are written as quoted
        // strings rather than bare tokens JSON cannot hold.
        var jsonWriter = new JsonTextWriter(textWriter)
        {
            Formatting = Formatting.None,
            FloatFormatHandling = FloatFormatHandling.String
        };
        WriteSerializer.Serialize(jsonWriter, document);

        // The StreamWriter buffers characters, so it must be flushed before ToArray or the tail of
        // the document would be missing from the returned bytes.
        textWriter.Flush();
        return bytes.ToArray();
    }

    public static byte[] Serialize(JObject document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));

        var bytes = new MemoryStream();
        var textWriter = new StreamWriter(bytes, UTF8);
        var jsonWriter = new JsonTextWriter(textWriter)
        {
            Formatting = Formatting.None,
            FloatFormatHandling = FloatFormatHandling.String
        };
        // The converter is passed straight to WriteTo to get the same decimal output as the
        // dictionary overload.
        document.WriteTo(jsonWriter, new PreciseDecimalWriteConverter());

        textWriter.Flush();
        return bytes.ToArray();
    }

    public static IReadOnlyDictionary<string, object?> Deserialize(Span<byte> documentBytes)
    {
        if (documentBytes == null) throw new ArgumentNullException(nameof(documentBytes));

        // Seems we have to rent and copy because JSON.NET doesn't work with the byte-slice in place?
        var alloc = ArrayPool<byte>.Shared;
        // Rent may return a longer array than requested, so the stream below is limited to
        // documentBytes.Length and stale bytes past that point are never read.
        var bytes = alloc.Rent(documentBytes.Length);
        try
        {
            documentBytes.CopyTo(bytes.AsSpan());

            var json = new JsonTextReader(
                new StreamReader(
                    new MemoryStream(bytes, 0, documentBytes.Length, false),
                    UTF8,
                    false,
                    128))
            {
                // JSON values are always converted internally no matter what, so there's no point in
                // using anything other than the invariant culture to parse them.
                DateParseHandling = DateParseHandling.None,
                Culture = CultureInfo.InvariantCulture,
                FloatParseHandling = FloatParseHandling.Decimal
            };

            // Only an object root is accepted; a document such as [1,2] or 5 throws here.
            if (!json.Read() || json.TokenType != JsonToken.StartObject)
                throw new ArgumentException("Event payload doesn't contain a root object.");

            return ReadObject(json);
        }
        finally
        {
            // The array returns to the pool even when parsing throws; the parsed values are new
            // strings and boxed numbers, not views into this buffer.
            alloc.Return(bytes, false);
        }
    }

    public static object? DeserializeValue(Span<byte> valueBytes)
    {
        if (valueBytes.Length == 0)
            return null;

        // Exact literal checks avoid creating a reader for the commonest values; a four-byte value
        // starting with t that is not true, such as tree, falls through to the later paths.
        if (valueBytes.Length == 4 && valueBytes[0] == (byte) 't')
        {
            if (valueBytes[1] == (byte) 'r' &&
                valueBytes[2] == (byte) 'u' &&
                valueBytes[3] == (byte) 'e')
            {
                return InternedTrueValue;
            }
        }
        else if (valueBytes.Length == 4 && valueBytes[0] == (byte) 'n')
        {
            if (valueBytes[1] == (byte) 'u' &&
                valueBytes[2] == (byte) 'l' &&
                valueBytes[3] == (byte) 'l')
            {
                return null;
            }
        }
        else if (valueBytes.Length == 5 && valueBytes[0] == (byte) 'f')
        {
            if (valueBytes[1] == (byte) 'a' &&
                valueBytes[2] == (byte) 'l' &&
                valueBytes[3] == (byte) 's' &&
                valueBytes[4] == (byte) 'e')
            {
                return InternedFalseValue;
            }
        }

        // Short integers are parsed directly as `decimal`; anything else falls through to JSON.NET.
        if (valueBytes.Length > 0 && valueBytes.Length <= 12 &&
            (valueBytes[0] == '-' || (valueBytes[0] >= '0' && valueBytes[0] <= '9')))
        {
            // Twelve chars covers the longest input this path takes. TryParse allows only a
            // leading sign and digits, so 12345 returns 12345m, while 12.5 or 1e3 fails and falls
            // through to JSON.NET.
            Span<char> demitted = stackalloc char[12];
            demitted[0] = (char) valueBytes[0];
            for (var i = 1; i < valueBytes.Length; ++i)
            {
                var b = valueBytes[i];
                if (b < '0' && b > '9')
                    break;
                demitted[i] = (char) b;
            }

            if (decimal.TryParse(
                demitted.Slice(0, valueBytes.Length),
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var decimalized))
            {
                return decimalized;
            }
        }

        // Just fall back to the big guns. JSON.NET doesn't work with a span, but since the value
        // will be by definition smallish, it'll be fine if some GC trash gets generated while
        // deserializing it...
        var bytes = valueBytes.ToArray();
        // Same reader settings as Deserialize, so floats become decimal and date-like strings stay
        // strings.
        var json = new JsonTextReader(
            new StreamReader(
                new MemoryStream(bytes, false),
                UTF8,
                false,
                128))
        {
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        // Input with no token at all throws, quoting the buffer text.
        if (!json.Read())
            throw new ArgumentException("Column buffer `" + Encoding.UTF8.GetString(bytes) + "` does not contain valid JSON.");

        // ReadValue handles any first token, so arrays and objects are accepted here as well as
        // scalars.
        return ReadValue(json);
    }

    static IReadOnlyDictionary<string, object?> ReadObject(JsonTextReader json)
    {
        // Names and values are gathered in parallel lists, so index i of one matches index i of
        // the other.
        var properties = new List<string>(4);
        var values = new List<object?>(4);

        // The reader has to be positioned on the start-object token.
        while (ReadProperty(json, properties, values)) { }

        // Small objects become a linear-scan SchematicProperties, and ten or more properties go
        // into a hashed Dictionary. With duplicate names, the Dictionary keeps the last value
        // while the schema scan finds the first.
        if (properties.Count < SchematicProperties.DictionaryAccessTimePerformanceThreshold)
        {
            return new SchematicProperties(new PropertySchema(properties.ToArray()), values.ToArray());
        }
        else
        {
            var result = new Dictionary<string, object?>(properties.Count);
            for (var i = 0; i < properties.Count; ++i)
                result[properties[i]] = values[i];

            return result;
        }
    }

    static object?[] ReadArray(JsonTextReader json)
    {
        // Each element is read with the reader already on its first token, and nested arrays and
        // objects consume through their own end tokens. The next Read therefore lands on the
        // following element or the closing bracket.
        var values = new List<object?>();

        // The reader has to be positions on the start-array token.
        while (json.Read() && json.TokenType != JsonToken.EndArray)
            values.Add(ReadValue(json));

        return values.ToArray();
    }

    static bool ReadProperty(
        JsonTextReader json,
        List<string> properties,
        List<object?> values)
    {
        // Any token other than a property name, normally the end-object token, ends the object,
        // and that token is consumed either way.
        if (!json.Read() || json.TokenType != JsonToken.PropertyName)
            return false;

        var name = (string) json.Value!;

        if (!json.Read())
            throw new ArgumentException("Property name `" + name + "` not followed by a value.");

        // The reader now sits on the value's first token, which ReadValue expects.
        var value = ReadValue(json);

        properties.Add(name);
        values.Add(value);
        return true;
    }

    public static object? ReadValue(JsonTextReader json)
    {
        switch (json.TokenType)
        {
            case JsonToken.Integer:
                var iv = json.Value;
                // A long such as 42 converts exactly; a BigInteger is tried next, since decimal
                // reaches about 7.9e28.
                if (iv is long l) return (decimal) l;
                if (iv is BigInteger bi)
                {
                    try
                    {
                        return (decimal) bi;
                    }
                    catch (OverflowException)
                    {
                    }
                }

                // An integer beyond decimal range, such as one with 30 digits, is kept as its
                // digit string instead.
                return json.Value!.ToString();

            case JsonToken.String:
                return (string) json.Value!;
                
            // Booleans come back as the reader boxed them, not as the interned instances.
            case JsonToken.Boolean:
                return json.Value;
                
            // Every reader here sets FloatParseHandling.Decimal, so float tokens already hold
            // decimal values.
            case JsonToken.Float:
                return json.Value;
                
            case JsonToken.Null:
                return null;
                
            case JsonToken.StartArray:
                return ReadArray(json);
                
            case JsonToken.StartObject:
                return ReadObject(json);
                
            default:
                throw new NotSupportedException($"Token type {json.TokenType} not supported.");
        }
    }
}
