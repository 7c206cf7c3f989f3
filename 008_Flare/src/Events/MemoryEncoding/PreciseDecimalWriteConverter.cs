/*
 * Write-only Json.NET converter for decimal values. When serializing it writes each decimal as a
 * bare JSON number in invariant-culture form, and any attempt to read through it is refused.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Flare.Events.MemoryEncoding
{
    public class PreciseDecimalWriteConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, System.Type objectType, object? existingValue, JsonSerializer serializer)
        {
            throw new System.NotSupportedException();
        }

        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(decimal);
        }

        /// <summary>
        /// Writing a raw value bypasses Json.NET's own number formatting, so the decimal's digits
        /// and trailing zeros are kept; for example, 1.50m is written as 1.50.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // serialize w/o quotes, un-localized
            writer.WriteRawValue(((decimal)value).ToString(null, CultureInfo.InvariantCulture));
        }
    }
}
