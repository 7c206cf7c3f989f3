using Newtonsoft.Json;

namespace Seq.Metastore.Documents;

/// <summary>
/// Writes a document version as a number, and reads a null or missing one as version 1.
/// </summary>
public class DocumentVersionConverter : JsonConverter<int>
{
    public override void WriteJson(JsonWriter writer, int value, JsonSerializer serializer)
    {
        writer.WriteValue(value);
    }

    public override int ReadJson(JsonReader reader, Type objectType, int existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return 1;

        return Convert.ToInt32(reader.Value);
    }
}
