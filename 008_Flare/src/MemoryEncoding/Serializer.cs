using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Flare.Expressions.Compilation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flare.MemoryEncoding {
  /// <summary>
  /// Serializes and deserializes Flare data as is stored in memory.
  /// </summary>
  public static class Serializer {
    /// <summary>
    /// No BOM is emitted and invalid bytes are replaced rather than thrown on.
    /// </summary>
    private static readonly UTF8Encoding UTF8 = new(false, false);
    private static readonly JsonSerializer WriteSerializer;

    static Serializer() {
      var writeSerializer = new JsonSerializer();
      // Dictionary values of type decimal are written through the exact-text converter.
      writeSerializer.Converters.Add(new PreciseDecimalWriteConverter());
      WriteSerializer = writeSerializer;
    }

    /// <summary>
    /// Encodes a <see cref="string"/> to its memory byte serialization.
    /// </summary>
    public static byte[] Encode(string document) {
      if (document is null) {
        throw new ArgumentNullException(nameof(document));
      }

      return UTF8.GetBytes(document);
    }

    /// <summary>
    /// Decodes an array of bytes as produced by <see cref="Encode"/> to a <see cref="string"/> containing the document contents.
    /// </summary>
    public static string Decode(byte[] documentBytes) {
      if (documentBytes is null) {
        throw new ArgumentNullException(nameof(documentBytes));
      }

      return UTF8.GetString(documentBytes);
    }

    public static byte[] Serialize(IReadOnlyDictionary<string, object?> document) {
      if (document is null) {
        throw new ArgumentNullException(nameof(document));
      }

      MemoryStream ms = new();
      StreamWriter sw = new(ms, UTF8);
      JsonTextWriter writer = new(sw) {
        Formatting = Formatting.None,
        FloatFormatHandling = FloatFormatHandling.DefaultValue
      };

      WriteSerializer.Serialize(writer, document);

      sw.Flush();

      return ms.ToArray();
    }

    /// <summary>
    /// Serializes JSON objects in the same style as <see cref="Serialize(IReadOnlyDictionary{string,object?})"/>.
    /// Decimal numbers are written using their exact invariant text.
    /// </summary>
    public static byte[] Serialize(JObject document) {
      if (document is null) {
        throw new ArgumentNullException(nameof(document));
      }

      MemoryStream ms = new();
      StreamWriter sw = new(ms, UTF8);
      JsonTextWriter writer = new(sw) {
        Formatting = Formatting.None,
        FloatFormatHandling = FloatFormatHandling.DefaultValue
      };

      document.WriteTo(writer, new PreciseDecimalWriteConverter());

      sw.Flush();

      return ms.ToArray();
    }

    /// <summary>
    /// The span is copied into a rented array, because MemoryStream needs an array.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> Deserialize(Span<byte> documentBytes, SharedAssets? shared = null) {
      if (documentBytes == null) {
        throw new ArgumentNullException(nameof(documentBytes));
      }

      var bufferPool = ArrayPool<byte>.Shared;
      byte[] readBuffer = bufferPool.Rent(documentBytes.Length);

      try {
        // The rented buffer may be longer than the document, so only the document's length is read from it
        documentBytes.CopyTo(readBuffer.AsSpan());

        // Only the first documentBytes.Length bytes are read, since a rented buffer may be longer.
        JsonTextReader rdr = new(new StreamReader(new MemoryStream(readBuffer, 0, documentBytes.Length, false), UTF8, false, 128)) {
          // Dates stay strings and non-integer numbers become decimals, so values are read back as
          // they were written.
          DateParseHandling = DateParseHandling.None,
          Culture = CultureInfo.InvariantCulture,
          FloatParseHandling = FloatParseHandling.Decimal
        };

        if (!rdr.Read() || rdr.TokenType != JsonToken.StartObject) {
          throw new ArgumentException("Event payload doesn't contain a root object.");
        }

        return ReadObject(rdr, shared);
      } finally {
        // The buffer goes back to the pool only after ReadObject has fully consumed it; nothing
        // read refers back to it.
        bufferPool.Return(readBuffer);
      }
    }

    /// <summary>
    /// Fast paths for true, false, null and short numbers avoid building a JSON reader for each
    /// column value.
    /// </summary>
    public static object? DeserializeValue(byte[] valueBytes, int index, int count, SharedAssets? shared = null) {

      // Fast codepath for unquoted false & true values
      if (count == 4) {
        if (valueBytes[index] == 't') {
          if (valueBytes[index + 1] == 'r' 
              && valueBytes[index + 2] == 'u' 
              && valueBytes[index + 3] == 'e') {
            return Operators.InternedTrueValue;
          }
        } else if (valueBytes[index] == 'n'
                   && valueBytes[index + 1] == 'u'
                   && valueBytes[index + 2] == 'l'
                   && valueBytes[index + 3] == 'l') {
          return null;
        }
      } else if (count == 5 
                 && valueBytes[index] == 'f' 
                 && valueBytes[index+1] == 'a' 
                 && valueBytes[index+2] == 'l' 
                 && valueBytes[index+3] == 's' 
                 && valueBytes[index+4] == 'e') {
        return Operators.InternedFalseValue;
      }

      // Up to 12 characters fit the stack buffer and parse as a decimal without allocating.
      if (count > 0 && count <= 12) {
        if (valueBytes[index] == '-' || (valueBytes[index] >= '0' && valueBytes[index] <= '9')) {
          Span<char> chars = stackalloc char[12];
          chars[0] = (char)valueBytes[index];
          for (int i = 1; i < count; i++) {
            var b = valueBytes[index + i];
            // This condition can never be true, so the loop copies every byte; non-digit input
            // simply fails TryParse and falls through to the JSON reader.
            if (b < '0' && b > '9') {
              break;
            }
            chars[i] = (char)b;
          }

          // Only a leading sign is allowed, so "1.5" or "1e3" fails here and is handled by the
          // full reader below.
          if (decimal.TryParse(chars.Slice(0, count), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal d)) {
            return d;
          }
        }
      }

      JsonTextReader rdr = new(new StreamReader(new MemoryStream(valueBytes, index, count, false), UTF8, false, 128)) {
        DateParseHandling = DateParseHandling.None,
        Culture = CultureInfo.InvariantCulture,
        FloatParseHandling = FloatParseHandling.Decimal,
      };

      if (!rdr.Read()) {
        throw new ArgumentException("Column buffer `" + Encoding.UTF8.GetString(valueBytes, index, count) +"` does not contain valid JSON.");
      }

      return ReadValue(rdr, shared);
    }

    private static IReadOnlyDictionary<string, object?> ReadObject(JsonTextReader json, SharedAssets? shared) {
      // Read properties prior to materialization:
      //  If we get to 10 (or more) properties in a document, we instead start a Dictionary to hold them
      //  Below that, a schema-backed collection is used, so that schemas can be shared between documents
      const int KeyCountSwitch = SchematicProperties.DictionaryAccessTimePerformanceThreshold;
      // Generally 4 properties per document, this is quite efficient
      //  If we need to go into a dictionary, we will allocate for the eventual needed capacity
      List<string> properties = new(4);
      List<object?> values = new(4);

      var readAdditionalProps = false;
      // ReadProperty returns false on the first token that is not a property name, which ends the
      // object.
      do {
        readAdditionalProps = ReadProperty(json, properties, values, shared);
      } while (readAdditionalProps);

      // Fewer than 10 keys use a pooled schema with parallel values; 10 or more use a Dictionary.
      if (properties.Count < KeyCountSwitch) {
        var schema = new PropertySchema(properties.ToArray());
        if (shared is not null) {
          schema = shared.Schema(schema);
        }

        return new SchematicProperties(schema, values.ToArray());
      } else {
        var dictionary = new Dictionary<string, object?>(properties.Count);
        for (int i = 0; i < properties.Count; i++) {
          // With duplicate property names, the last value wins in the dictionary, while the schema
          // path keeps both.
          dictionary[properties[i]] = values[i];
        }

        return dictionary;
      }
    }

    /// <summary>
    /// Reads the elements of an array from the json stream, assuming the start array has already been read.
    /// Leaves the <see cref="JsonTextReader"/> positioned on the <see cref="JsonToken.EndArray"/> token.
    /// </summary>
    private static object?[] ReadArray(JsonTextReader json, SharedAssets? shared) {
      var currentArray = new List<object?>();

      while (json.Read() && json.TokenType != JsonToken.EndArray) {
        currentArray.Add(ReadValue(json, shared));
      }

      return currentArray.ToArray();
    }

    private static bool ReadProperty(JsonTextReader json, List<string> properties, List<object?> values, SharedAssets? sharedAssets) {
      if (!json.Read() || json.TokenType != JsonToken.PropertyName) {
        return false;
      }

      var name = (string)json.Value!;
      if (!json.Read()) {
        throw new ArgumentException("Property name `" + name + "` not followed by a value.");
      }

      var value = ReadValue(json, sharedAssets);

      properties.Add(name);
      values.Add(value);

      return true;
    }

    public static object? ReadValue(JsonTextReader json, SharedAssets? sharedAssets) {
      switch (json.TokenType) {
        case JsonToken.Integer: {
          var value = json.Value;
          // Integers within long range come from the shared small-value table when assets are
          // given.
          if (value is long viaLong) {
            return sharedAssets is not null
              ? SharedAssets.InternDecimal(viaLong)
              : (decimal)viaLong;
          }
          if (value is BigInteger integer) {
            try {
              // Integers beyond long but within decimal range become decimals; larger ones fall
              // through to their text.
              return (decimal)integer;
            } catch (OverflowException) {
              // Fall back to conversion to string
            }
          }

          return json.Value!.ToString();
        }

        case JsonToken.String: {
          var strValue = (string)json.Value!;
          return sharedAssets is not null ? sharedAssets.Intern(strValue) : strValue;
        }

        case JsonToken.Boolean:
        case JsonToken.Float:
          // Floats are already decimals, because the reader was set to FloatParseHandling.Decimal.
          return json.Value;

        case JsonToken.Null:
          return null;
        case JsonToken.StartArray:
          return ReadArray(json, sharedAssets);
        case JsonToken.StartObject:
          return ReadObject(json, sharedAssets);
      }

      throw new NotSupportedException($"Token type {json.TokenType} not supported.");
    }
  }
}
