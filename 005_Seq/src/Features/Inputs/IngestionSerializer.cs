/*
 * Parses JSON text from a reader into a JToken tree through one shared serializer whose settings
 * keep date-like strings as plain strings and read non-integer numbers as decimal under the
 * invariant culture.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Features.Inputs;

static class IngestionSerializer
{
    static JsonSerializer Instance { get; } = JsonSerializer.Create(new JsonSerializerSettings
        { DateParseHandling = DateParseHandling.None, Culture = System.Globalization.CultureInfo.InvariantCulture, FloatParseHandling = FloatParseHandling.Decimal });

    public static JToken? Deserialize(TextReader textReader)
    {
        var jsonReader = new JsonTextReader(textReader);
        return Instance.Deserialize<JToken>(jsonReader);
    }
}
