/*
 * Converts event documents between UTF-8 bytes and in-memory form. Encode and Decode handle plain
 * strings, while the two Serialize overloads write a dictionary or a JObject as compact JSON, with
 * decimals emitted raw by PreciseDecimalWriteConverter. Deserialize parses bytes back into nested
 * property bags through ReadObject, ReadArray, ReadProperty and ReadValue, which recurse on one
 * shared JsonTextReader; each call consumes all tokens of its value, so the caller resumes right
 * after it. When a SharedAssets is passed, strings, small integers and key schemas are
 * de-duplicated across documents.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Flare.Events.Semantics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flare.Events.MemoryEncoding
{
    /// <summary>
    /// Provides logic for serializing / deserializing events to / from byte-string form.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// No byte-order mark is written, and invalid bytes are replaced instead of raising an
        /// error, so Decode does not throw on malformed byte sequences.
        /// </summary>
        private static readonly Encoding UTF8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

        /// <summary>
        /// Encodes a document to bytes.
        /// </summary>
        /// <param name="document">The document to encode.</param>
        /// <returns>The encoded content.</returns>
        public static byte[] Encode(string document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            
            return UTF8.GetBytes(document);
        }

        /// <summary>
        /// Decodes bytes of a document into a string.
        /// </summary>
        /// <param name="documentBytes">The encoded document.</param>
        /// <returns>The decoded content.</returns>
        public static string Decode(byte[] documentBytes)
        {
            if (documentBytes == null)
            {
                throw new ArgumentNullException(nameof(documentBytes));
            }
            
            return UTF8.GetString(documentBytes);
        }
        
        /// <summary>
        /// Encodes a document object to bytes.
        /// </summary>
        /// <param name="document">The document to encode.</param>
        /// <returns>The encoded content.</returns>
        public static byte[] Serialize(IReadOnlyDictionary<string, object?> document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            
            var output = new MemoryStream();
            var writer = new StreamWriter(output, UTF8);
            // Output is compact, and NaN and infinite doubles are written as quoted strings
            // because JSON has no literal for them.
            var json = new JsonTextWriter(writer) {Formatting = Formatting.None, FloatFormatHandling = FloatFormatHandling.String};
            var js = new JsonSerializer();
            // Decimals go through the raw converter so they come out as unquoted,
            // culture-independent numbers.
            js.Converters.Add(new PreciseDecimalWriteConverter());
            js.Serialize(json, document);

            // The StreamWriter buffers its output, so it must be flushed before ToArray, or the
            // end of the JSON would be missing from the returned bytes.
            writer.Flush();

            return output.ToArray();
        }
        
        /// <summary>
        /// Encodes a document object to bytes.
        /// </summary>
        /// <param name="document">The document to encode.</param>
        /// <returns>The encoded content.</returns>
        public static byte[] Serialize(JObject document)
        {
            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            
            var output = new MemoryStream();
            var writer = new StreamWriter(output, UTF8);
            var json = new JsonTextWriter(writer) {Formatting = Formatting.None, FloatFormatHandling = FloatFormatHandling.String};
            // The converter is handed to WriteTo directly, because no JsonSerializer is involved
            // on this path.
            document.WriteTo(json, new PreciseDecimalWriteConverter());

            writer.Flush();

            return output.ToArray();
        }

        /// <summary>
        /// Deserializes the bytes of an event document to a property bag.
        /// </summary>
        /// <param name="documentBytes">The encoded document.</param>
        /// <param name="shared">De-duplicated string table.</param>
        /// <returns>The decoded payload.</returns>
        public static IReadOnlyDictionary<string, object?> Deserialize(Span<byte> documentBytes, SharedAssets? shared = null)
        {
            if (documentBytes == null)
            {
                throw new ArgumentNullException(nameof(documentBytes));
            }

            ArrayPool<byte> ar = ArrayPool<byte>.Shared;
            // Rent may return a longer array than requested, so only the first
            // documentBytes.Length bytes are filled and exposed to the stream below.
            byte[] pooled = ar.Rent(documentBytes.Length);

            try
            {
                byte[] rented = pooled;
                // MemoryStream needs an array rather than a span, so the input is copied into the
                // rented buffer.
                documentBytes.CopyTo(rented.AsSpan());
            
                using (var input = new MemoryStream(rented, 0, documentBytes.Length, false))
                {
                    // Encoding detection is off, so the input is always read as UTF-8; 128 is the
                    // character buffer size.
                    using (var reader = new StreamReader(input, UTF8, false, 128))
                    {
                        // Date-like strings stay strings, non-integer numbers are parsed as
                        // decimal, and the invariant culture keeps parsing independent of the
                        // machine's locale.
                        using (var json = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None, Culture = CultureInfo.InvariantCulture, FloatParseHandling = FloatParseHandling.Decimal})
                        {
                            // The first token must open an object, so an empty payload or a
                            // top-level array or scalar is rejected.
                            if (!json.Read() || json.TokenType != JsonToken.StartObject)
                            {
                                throw new ArgumentException(
                                    "Event payload doesn't contain a root object.");
                            }

                            // The returned bag holds no reference to the rented buffer, so the
                            // buffer can go back to the pool in the finally block.
                            return ReadObject(json, shared);
                        }
                    }
                }
            }
            finally
            {
                ar.Return(pooled);
            }
        }

        /// <summary>
        /// Reads properties until ReadProperty meets a non-property token, keeping keys and values
        /// in parallel lists in document order.
        /// </summary>
        private static IReadOnlyDictionary<string, object?> ReadObject(JsonTextReader json, SharedAssets? shared)
        {
            List<string> readKeys = new List<string>(4);
            List<object?> readValues = new List<object?>(4);

            while (ReadProperty(json, readKeys, readValues, shared))
            {
                
            }

            // Fewer than 10 keys use the linear-scan schema form; for example, 3 keys give
            // SchematicProperties and 10 give a Dictionary. With duplicate keys the schema form
            // keeps both and lookups find the first, while the Dictionary keeps the last.
            if (readKeys.Count < SchematicProperties.DictionaryAccessTimePerformanceThreshold)
            {
                PropertySchema maybeShared = new PropertySchema(readKeys.ToArray());
                if (shared != null)
                {
                    // Interning lets documents with the same keys in the same order share a single
                    // PropertySchema instance.
                    maybeShared = shared.Schema(maybeShared);
                }
                
                return new SchematicProperties(maybeShared, readValues.ToArray());
            }
            else
            {
                var constructed = new Dictionary<string, object?>(readKeys.Count);
                for (int i = 0; i < readKeys.Count; ++i)
                {
                    constructed[readKeys[i]] = readValues[i];
                }

                return constructed;
            }
        }

        private static object?[] ReadArray(JsonTextReader json, SharedAssets? shared)
        {
            List<object?> builder = new List<object?>();
            // Each element begins at the token Read just moved to. Nested objects and arrays
            // consume through their closing token, so the next Read lands on the following element
            // or on the closing bracket.
            while (json.Read() && json.TokenType != JsonToken.EndArray)
            {
                builder.Add(ReadValue(json, shared));
            }

            return builder.ToArray();
        }

        private static bool ReadProperty(JsonTextReader json, List<string> properties, List<object?> values, SharedAssets? sharedAssets)
        {
            // Any other token ends the object; in well-formed input that token is EndObject, which
            // is consumed here.
            if (!json.Read() || json.TokenType != JsonToken.PropertyName)
            {
                return false;
            }

            string propertyName = (string)json.Value;

            // Advances to the value token, which ReadValue expects to be the current token.
            if (!json.Read())
            {
                throw new ArgumentException("Property name `" + propertyName + "` not followed by a value.");
            }

            var propertyValue = ReadValue(json, sharedAssets);
            properties.Add(propertyName);
            values.Add(propertyValue);
            return true;
        }

        private static object? ReadValue(JsonTextReader json, SharedAssets? sharedAssets)
        {
            var tokenType = json.TokenType;

            switch (tokenType)
            {
                // Integers are returned as decimals rather than longs, matching the decimal
                // parsing of non-integer numbers.
                case JsonToken.Integer:
                    object val = json.Value;
                    
                    switch (val)
                    {
                        case long l:
                        {
                            // With shared assets, the values 0 through 510 reuse pre-boxed
                            // decimals instead of allocating a new box for each value.
                            return sharedAssets != null ? SharedAssets.InternDecimal(l) : (decimal) l;
                        }
                        case BigInteger bi:
                        {
                            try
                            {
                                // Integers beyond decimal's range of about ±7.9e28, such as 2^100,
                                // throw here and are kept as their digit string instead.
                                return (decimal) bi;
                            }
                            catch (OverflowException)
                            {
                                return json.Value.ToString();
                            }
                        }
                        default:
                        {
                            return json.Value.ToString();
                        }
                    }
                case JsonToken.StartObject:
                    return ReadObject(json, sharedAssets);
                case JsonToken.StartArray:
                    return ReadArray(json, sharedAssets);
                case JsonToken.String:
                {
                    string str = (string) json.Value;
                    // Interning can return an earlier equal instance, so repeated strings share
                    // memory.
                    return sharedAssets != null ? sharedAssets.Intern(str) : (object) str;
                }
                // Because of FloatParseHandling.Decimal, this value is a decimal.
                case JsonToken.Float:
                    return json.Value;
                case JsonToken.Boolean:
                    return json.Value;
                case JsonToken.Null:
                    return null;
                default:
                    // Any other token, such as a comment, is rejected.
                    throw new NotSupportedException(string.Format("Token type {0} not supported.", json.TokenType));
            }
        }
    }
}
