/*
 * Shared Newtonsoft serializer for SCIM bodies. Names are camel-cased without touching explicit
 * names or dictionary keys, nulls are omitted, date-like strings stay strings, and collections are
 * replaced on deserialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Seq.Web.Scim;

static class ScimJsonSerializer
{
    public static JsonSerializer Instance { get; } = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy(false, false)
        },
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    });
}
