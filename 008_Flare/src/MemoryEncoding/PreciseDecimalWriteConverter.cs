/*
 * Writes decimal values as raw invariant-culture text, keeping the exact digits and trailing zeros
 * the decimal carries: 1.50m is written as 1.50. Reading is not supported.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Flare.MemoryEncoding {
  public class PreciseDecimalWriteConverter : JsonConverter {
    public override bool CanRead => false;

    public override object ReadJson(
      JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) {
      throw new NotSupportedException();
    }

    public override bool CanConvert(Type objectType) => objectType == typeof(decimal);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) {
      // Write the straight text of the number:
      writer.WriteRawValue(((decimal) value!).ToString(CultureInfo.InvariantCulture));
    }
  }
}
