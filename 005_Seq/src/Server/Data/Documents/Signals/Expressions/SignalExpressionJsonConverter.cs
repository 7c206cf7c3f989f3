/*
 * Read-only Json.NET converter for properties of type SignalExpression. It loads the JSON object
 * and builds a ConcreteSignalExpression when a SignalId property is present, and a
 * BinarySignalExpression otherwise. Because CanWrite is false, Json.NET writes these objects with
 * its default serialization instead.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Server.Data.Documents.Signals.Expressions
{
    [UsedImplicitly]
    class SignalExpressionJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads back as a null expression, e.g. a policy with no removed-signal
            // expression.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var expr = JObject.Load(reader);
            JToken dummy;
            if (expr.TryGetValue("SignalId", out dummy))
                return serializer.Deserialize<ConcreteSignalExpression>(expr.CreateReader());

            return serializer.Deserialize<BinarySignalExpression>(expr.CreateReader());
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(SignalExpression);
        }
    }
}
