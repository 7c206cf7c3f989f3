using System.Globalization;
using Newtonsoft.Json;

namespace Seq.Engine.Structured;

/// <summary>
///   Serializes decimals using their string representation, preserving their original precision.
///   Useful when serializing to documents where numeric data types are coerced to double.
/// </summary>
public class PreciseDecimalWriteConverter : JsonConverter
{
    /// <summary>
    /// With CanRead false, the serializer reads decimals its default way and never calls ReadJson.
    /// </summary>
    public override bool CanRead => false;

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(decimal);
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // The raw value is written as an unquoted JSON number with '.' as the separator, and
        // trailing zeros are kept: 1.50m is written as 1.50.
        writer.WriteRawValue(((decimal)value!).ToString(CultureInfo.InvariantCulture));
    }
}
