/*
 * Writes decimal values to JSON as numbers by way of a double, emitting whole values as integers.
 * Reading is not supported, so the converter only serves serialization.
 */
using System;
using Newtonsoft.Json;

namespace Seq.Server.BuiltIn.SmtpMail
{
    class DecimalDoubleConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(decimal);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var d = (double)((decimal)value);
            // Whole values inside the long range are written as integers, so 3.0m becomes 3
            // instead of 3.0. Fractional values such as 2.5m stay doubles.
            if (d == Math.Floor(d) && d >= long.MinValue && d < long.MaxValue)
            {
                serializer.Serialize(writer, (long)d);
            }
            else
            {
                serializer.Serialize(writer, d);
            }
        }
    }
}
