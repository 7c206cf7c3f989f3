/*
 * Write-only JSON.NET converter for decimal values that emits each one as raw invariant-culture
 * text, keeping the decimal's own scale; reading throws.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Seq.Engine.MemoryEncoding;

public class PreciseDecimalWriteConverter : JsonConverter
{
    public override bool CanRead => false;

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(decimal);
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // For example, 1.50m is written as 1.50 and -3m as -3, unquoted and with no exponent.
        writer.WriteRawValue(((decimal) value!).ToString(null, CultureInfo.InvariantCulture));
    }
}
