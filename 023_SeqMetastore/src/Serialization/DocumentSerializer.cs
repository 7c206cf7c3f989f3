using System.ComponentModel;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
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
        DateParseHandling = DateParseHandling.None,
        ContractResolver = new DefaultValueContractResolver()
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

    /// <summary>
    /// A member with a [DefaultValue] that is left out when written reads back as that value, so a
    /// document stored at version 1 loads at version 1.
    /// </summary>
    sealed class DefaultValueContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (property.DefaultValueHandling == DefaultValueHandling.Ignore && member.IsDefined(typeof(DefaultValueAttribute)))
                property.DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate;
            return property;
        }
    }
}
