/*
 * Converts event documents between strings and UTF-8 bytes and reads the bytes into nested
 * SchematicProperties. Deserialize decodes the bytes to text, requires the root to be an object,
 * then ReadObject and ReadValue recurse over the Json.NET tokens. When shared assets are given,
 * each key and string value passes through Intern, and each object's schema passes through Schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;
using Seq.Storage.Structured;

namespace Seq.MemoryEncoding
{
    /// <summary>
    /// Event documents are stored as UTF-8 JSON. Read back, objects become SchematicProperties,
    /// arrays object[], numbers decimal; strings and schemata are shared when assets are given.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// Every boolean value returns one of these two boxed objects rather than boxing a new one.
        /// </summary>
        static readonly object InternedTrueValue = true, InternedFalseValue = false;
        static readonly Encoding UTF8 = new UTF8Encoding(false);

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

        public static IReadOnlyDictionary<string, object> Deserialize(byte[] documentBytes, StorageEventSharedAssets shared = null)
        {
            if (documentBytes == null) throw new ArgumentNullException(nameof(documentBytes));

            // Decimal float handling makes non-integer numbers arrive already as decimal;
            // DateParseHandling.None keeps date-like strings as strings.
            using (var json = new JsonTextReader(new StringReader(Decode(documentBytes))) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
            {
                if (!json.Read() || json.TokenType != JsonToken.StartObject)
                    throw new InvalidDataException("An event document must be a JSON object.");
                return ReadObject(json, shared);
            }
        }

        static SchematicProperties ReadObject(JsonTextReader json, StorageEventSharedAssets shared)
        {
            var keys = new List<string>();
            var values = new List<object>();
            // Each pass reads a property name and then its value; keys and values stay in parallel
            // lists in document order.
            while (json.Read() && json.TokenType != JsonToken.EndObject)
            {
                var key = (string)json.Value;
                keys.Add(shared != null ? shared.Intern(key) : key);
                // Moves from the property name token to its value token, which ReadValue expects
                // to be current.
                json.Read();
                values.Add(ReadValue(json, shared));
            }

            var schema = new PropertySchema(keys.ToArray());
            if (shared != null)
                schema = shared.Schema(schema);
            return new SchematicProperties(schema, values.ToArray());
        }

        static object ReadValue(JsonTextReader json, StorageEventSharedAssets shared)
        {
            switch (json.TokenType)
            {
                case JsonToken.StartObject:
                    return ReadObject(json, shared);
                case JsonToken.StartArray:
                    var elements = new List<object>();
                    while (json.Read() && json.TokenType != JsonToken.EndArray)
                        elements.Add(ReadValue(json, shared));
                    return elements.ToArray();
                case JsonToken.String:
                    var s = (string)json.Value;
                    return shared != null ? shared.Intern(s) : s;
                case JsonToken.Integer:
                    // Integers too large for long arrive as BigInteger; the cast to decimal throws
                    // OverflowException beyond decimal's range of about 7.9e28.
                    return json.Value is BigInteger big ? (decimal)big : Convert.ToDecimal(json.Value);
                case JsonToken.Float:
                    return (decimal)json.Value;
                case JsonToken.Boolean:
                    return (bool)json.Value ? InternedTrueValue : InternedFalseValue;
                case JsonToken.Null:
                // Both null and undefined tokens become null.
                case JsonToken.Undefined:
                    return null;
                default:
                    throw new InvalidDataException($"Unexpected {json.TokenType} in an event document.");
            }
        }
    }
}
