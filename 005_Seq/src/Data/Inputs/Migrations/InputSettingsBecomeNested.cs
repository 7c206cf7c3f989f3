using Newtonsoft.Json.Linq;
using Seq.Data.Shared;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Seq.Metastore.Serialization;

namespace Seq.Data.Inputs.Migrations;

[Migration(605, "Move API key properties to input settings")]
// ReSharper disable once UnusedType.Global
class InputSettingsBecomeNested : IMigration
{
    /// <summary>
    /// Works on raw JSON because older documents have top-level fields that the current ApiKey
    /// shape no longer maps.
    /// </summary>
    public void Apply(DocumentSession session)
    {
        // Load the API key document as a JSON object and copy properties into and out of settings
        foreach (var (key, payload) in session.UnsafeEnumerate<ApiKey>().ToList())
        {
            var json = DocumentSerializer.Deserialize<JObject>(payload);
            // Reading the whole key document as InputSettings picks up the old top-level fields
            // that share names with settings properties.
            var settings = json.ToObject<InputSettings>()!;
            // The old filter was stored as "InputFilter", which does not match Filter by name, so
            // it is copied across by hand.
            if (json.TryGetValue("InputFilter", out var inputFilterToken))
            {
                settings.Filter = inputFilterToken.ToObject<DescriptiveFilter>();
            }
            json["InputSettings"] = JObject.FromObject(settings);
                    
            session.Import(key, DocumentSerializer.UnsafeSerialize(json));
        }
    }
}
