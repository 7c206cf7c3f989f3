using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Buffers;
using System.Collections.Generic;
using Flare;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Engine.Structured;

/// <summary>
/// Converts log event documents to compact UTF-8 JSON and back, keeping numbers as decimal where
/// they fit and as strings where they don't.
/// </summary>
public static class Serializer {
    // we intern `true` and `false` to avoid the boxing allocation on
    // every row and the cast cost at every use site
    static readonly object InternedTrueValue  = true;
    static readonly object InternedFalseValue = false;

    /// <summary>
    /// No byte order mark is emitted, and invalid bytes are replaced rather than thrown on, since
    /// throwOnInvalidBytes is false.
    /// </summary>
    static readonly Encoding UTF8 = new UTF8Encoding(false, false);

    static readonly JsonSerializer WriteSerializer = new() {
        Converters = { new PreciseDecimalWriteConverter() }
    };

    /// <summary>
    /// decimal.MaxValue as a double, about 7.9e28; doubles beyond this range cannot be cast to
    /// decimal without overflowing.
    /// </summary>
    const double DecimalMaxValueAsDouble = 7.922816251426434e+28;
    const double DecimalMinValueAsDouble = -7.922816251426434e+28;

    public static byte[] Serialize(IReadOnlyDictionary<string, object> document) {
        if (document == null) {
            throw new ArgumentNullException(nameof(document));
        }

        var memory = new MemoryStream();

        // The writer is flushed but never disposed, so the MemoryStream stays open for ToArray
        // below.
        var writer = new StreamWriter(memory, UTF8);
        var json = new JsonTextWriter(writer) {
            Formatting = Formatting.None,
            FloatFormatHandling = FloatFormatHandling.String,
        };

        // The converter writes decimals in a precise form; FloatFormatHandling.String writes NaN
        // and Infinity as JSON strings, because bare literals would not be valid JSON.
        WriteSerializer.Serialize(json, document);

        writer.Flush();

        // unfortunately needs a copy to produce a byte array at the end
        return memory.ToArray();
    }

    public static IReadOnlyDictionary<string, object> Deserialize(ReadOnlySpan<byte> documentBytes) {
        var pool = ArrayPool<byte>.Shared;
        // Rent can return a larger array than asked for, so the stream below is limited to
        // documentBytes.Length and ignores the tail.
        var bytes = pool.Rent(documentBytes.Length);

        try {
            documentBytes.CopyTo(bytes.AsSpan());

            var oldStream = new MemoryStream(bytes, 0, documentBytes.Length, writable: false);
            var reader = new StreamReader(oldStream, UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 128);
            JsonTextReader json = new(reader) {
                DateParseHandling = DateParseHandling.None,
                Culture = CultureInfo.InvariantCulture,
                FloatParseHandling = FloatParseHandling.Decimal,
            };

            // Only a root object is accepted; arrays, scalars and empty input all throw here.
            if (!json.Read() || json.TokenType != JsonToken.StartObject) {
                throw new ArgumentException("Event payload doesn't contain a root object.");
            }

            return ReadObject(json);
        }
        finally {
            // The array goes back to the pool only after ReadObject has finished, because the
            // reader reads from it until then.
            pool.Return(bytes);
        }
    }

    // The caller is expected to handle the `ArgumentException` that comes with
    // non-conforming input bytes.
    public static object? DeserializeValue(ReadOnlySpan<byte> valueBytes) {
        // Empty input reads as null rather than as an error.
        if (valueBytes.Length == 0) {
            return null;
        }

        if (valueBytes.Length == 4) {
            // fast path for the `true` and `null` literals
            if (valueBytes[0] == 't' && valueBytes[1] == 'r' && valueBytes[2] == 'u' && valueBytes[3] == 'e') {
                return InternedTrueValue;
            }

            if (valueBytes[0] == 'n' && valueBytes[1] == 'u' && valueBytes[2] == 'l' && valueBytes[3] == 'l') {
                return null;
            }
        }

        if (valueBytes.Length == 5 && valueBytes[0] == 'f' && valueBytes[1] == 'a' && valueBytes[2] == 'l' && valueBytes[3] == 's' && valueBytes[4] == 'e') {
            return InternedFalseValue;
        }

        // Example: "-12345678901" is 12 characters and takes this path; a 13-character number goes
        // through the JSON reader instead.
        if (valueBytes.Length > 0 && valueBytes.Length <= 12) {
            // short integers (up to 12 characters, including a sign) are parsed without a JSON reader
            if (valueBytes[0] == '-' || (valueBytes[0] >= '0' && valueBytes[0] <= '9')) {

                // There are never more than 12 bytes here, so the buffer fits on the stack; each
                // byte widens to one char, which holds for the ASCII characters this path accepts.
                Span<char> s = stackalloc char[12];
                s[0] = (char)valueBytes[0];

                for (int i = 1; i < valueBytes.Length; i++) {
                    s[i] = (char)valueBytes[i];
                }

                // Only a leading sign is allowed, so "1.5", "1e3" and "-" fail here and fall
                // through to the JSON reader.
                if (decimal.TryParse(s.Slice(0, valueBytes.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var d)) {
                    return d;
                }
            }
        }

        var bytes = valueBytes.ToArray();
        var memory = new MemoryStream(bytes, writable: false);
        var reader = new StreamReader(memory, UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 128);
        JsonTextReader json = new(reader) {
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture,
            FloatParseHandling = FloatParseHandling.Decimal,
        };

        // Only the first token is read; any bytes after a complete value are not checked.
        if (!json.Read()) {
            throw new ArgumentException($"Column buffer `{Encoding.UTF8.GetString(bytes)}` does not contain valid JSON.");
        }

        return ReadValue(json);
    }

    public static object? TranscodeToken(JToken token) => token switch {
        JArray jArray => TranscodeArray(jArray),
        JObject jObject => TranscodeObject(jObject),
        JValue jValue => TranscodeValue(jValue),
        _ => throw new ArgumentOutOfRangeException(nameof(token), $"Token type `{token.GetType()}` is not supported.")
    };

    public static IReadOnlyDictionary<string, object?> TranscodeObject(JObject jObject) {
        List<string> properties = new(jObject.Count);
        List<object?> values = new(jObject.Count);

        foreach (var property in jObject.Properties()) {
            properties.Add(property.Name);
            values.Add(TranscodeToken(property.Value));
        }

        return new SchematicProperties(new(properties.ToArray()), values.ToArray());
    }

    public static object?[] TranscodeArray(JArray jArray) {
        object?[] result = new object?[jArray.Count];

        for (int i = 0; i < jArray.Count; i++) {
            result[i] = TranscodeToken(jArray[i]);
        }

        return result;
    }

    /// <summary>
    /// Undefined becomes the string "undefined", because it has no value of its own to store.
    /// </summary>
    static object? TranscodeValue(JValue value) => value.Type switch {
        JTokenType.Boolean => value.Value,
        JTokenType.Float => value.Value switch {
            decimal => value.Value,
            double @double => TranscodeDouble(@double),

            // Being here means Newtonsoft.Json had the value to be in a type
            // we haven't explictly covered, shouldn't normally happen unless
            // we're messing around with their settings (i.e. FloatParseHandling)
            _ => throw new NotSupportedException($"Float type `{value.Value!.GetType()}` is not supported.")
        },
        JTokenType.Integer => value.Value switch {
            long long_ => (decimal)long_,
            BigInteger big => TranscodeBigInteger(big),

            // Being here means Newtonsoft.Json had the value to be in a type
            // we haven't explictly covered, shouldn't normally happen unless
            // we're messing around with their settings (i.e. FloatParseHandling)
            _ => throw new NotSupportedException($"Integer type `{value.Value!.GetType()}` is not supported.")
        },
        JTokenType.Null => null,
        JTokenType.String => value.Value,
        JTokenType.Undefined => "undefined",

        _ => throw new SeqUserException($"JSON value type `{value.Type}` is not supported.")
    };

    // Converts to `decimal`, or to a string when the value doesn't fit.
    static object TranscodeBigInteger(BigInteger big) {
        try {
            // Example: 2^100 is above decimal.MaxValue, so the cast overflows and the value is
            // kept as its decimal digit string.
            return (decimal)big;
        }
        catch (OverflowException) {
            return big.ToString();
        }
    }

    /// <summary>
    /// NaN and the infinities cannot be held in a decimal, so they become strings; both infinities
    /// give "Infinity".
    /// </summary>
    public static object TranscodeDouble(double d) {
        if (Double.IsNaN(d)) {
            return "NaN";
        }
        if (Double.IsInfinity(d)) {
            return "Infinity";
        }

        // if the double doesn't have the same range as decimal, store it as a
        // string using the high precision format ("R")
        if (d > DecimalMaxValueAsDouble || d < DecimalMinValueAsDouble) {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        // Inside the decimal range the cast keeps only about 15 significant digits of the double.
        return (decimal)d;
    }

    static IReadOnlyDictionary<string, object?> ReadObject(JsonTextReader json) {
        List<string> properties = new(4);
        List<object?> values = new(4);

        // The loop ends on the first token that is not a property name, which is normally
        // EndObject.
        while (ReadProperty(json, properties, values)) { }

        // Objects with fewer than 10 properties are kept as parallel arrays; larger ones become a
        // Dictionary, where a repeated name keeps its last value.
        if (properties.Count < 10) {
            return new SchematicProperties(new(properties.ToArray()), values.ToArray());
        }

        Dictionary<string, object?> propertiesByName = new(properties.Count);

        for (int i = 0; i < properties.Count; i++) {
            propertiesByName[properties[i]] = values[i];
        }

        return propertiesByName;
    }

    static object?[] ReadArray(JsonTextReader json) {
        List<object?> values = new();

        // A truncated array ends the loop with the values read so far, not with an error.
        while (json.Read() && json.TokenType != JsonToken.EndArray) {
            values.Add(ReadValue(json));
        }

        return values.ToArray();
    }

    static bool ReadProperty(JsonTextReader json, List<string> properties, List<object?> values) {
        if (!json.Read())
            return false;

        if (json.TokenType != JsonToken.PropertyName) {
            return false;
        }

        string property = (string)json.Value!;

        if (!json.Read()) {
            throw new ArgumentException($"Property name `{property}` not followed by a value.");
        }

        var propertyValue = ReadValue(json);

        properties.Add(property);
        values.Add(propertyValue);

        return true;
    }

    /// <summary>
    /// With FloatParseHandling.Decimal, Float tokens come through as decimal.
    /// </summary>
    static object? ReadValue(JsonTextReader json) => json.TokenType switch {
        JsonToken.Float => json.Value,
        JsonToken.Integer => json.Value switch {

            // Convert `long` to `decimal` so that integers have a single type.
            long long_ => (decimal)long_,

            // Converts to `decimal`, or to a string when the value doesn't fit.
            BigInteger big => TranscodeBigInteger(big),
            _ => json.Value!.ToString()
        },

        JsonToken.String => (string)json.Value!,

        JsonToken.Boolean => json.Value,
        JsonToken.Null => json.Value,
        JsonToken.StartArray => ReadArray(json),
        JsonToken.StartObject => ReadObject(json),

        _ => throw new NotSupportedException($"Token type {json.TokenType} not supported.")
    };

    /// <summary>
    /// A decimal key with a fraction is truncated by the cast; negative or too-large values throw
    /// OverflowException.
    /// </summary>
    public static Key AsKey(this object? columnValue) => new(columnValue switch {
        decimal decimal_ => (UInt128)decimal_,

        // while it's highly unlikely that a Key that is stored as a string is actually
        // what we want, this is the best we can do here without making assumptions
        // about numeric base.
        string string_ => UInt128.Parse(string_, CultureInfo.InvariantCulture),
        _ => throw new ArgumentException("Key value was not a numeric type.")
    });
}
