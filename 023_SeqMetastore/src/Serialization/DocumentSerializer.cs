using Newtonsoft.Json;
using Seq.Metastore.Documents;

namespace Seq.Metastore.Serialization;

/// <summary>
/// The one JSON form of stored documents. Dates inside untyped JSON are left as text, so a
/// document read as JSON and written back keeps them as they were.
/// </summary>
public static class DocumentSerializer
{
    static readonly JsonSerializerSettings Settings = new()
    {
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        DateParseHandling = DateParseHandling.None
    };

    public static string Serialize(IIdentifiable document)
    {
        return UnsafeSerialize(document);
    }

    /// <summary>
    /// Serializes any value, including one that carries no id.
    /// </summary>
    public static string UnsafeSerialize(object value)
    {
        return JsonConvert.SerializeObject(value, Settings);
    }

    public static TDocument Deserialize<TDocument>(string json)
    {
        return JsonConvert.DeserializeObject<TDocument>(json, Settings)!;
    }

    public static TDocument Deserialize<TDocument>(JsonReader reader)
    {
        return JsonSerializer.Create(Settings).Deserialize<TDocument>(reader)!;
    }

    public static TDocument Clone<TDocument>(TDocument document) where TDocument : class
    {
        return Deserialize<TDocument>(UnsafeSerialize(document));
    }
}
