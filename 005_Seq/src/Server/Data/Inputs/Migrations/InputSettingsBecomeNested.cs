/*
 * Works on the raw JSON of each document under the ApiKey id prefix. It reads the document's
 * top-level properties as InputSettings, moves any InputFilter value into its Filter, writes the
 * result under an InputSettings property and re-imports the document under its original id. The
 * old top-level properties are left in place.
 */
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Serialization;
using Seq.Server.Data.Shared;

namespace Seq.Server.Data.Inputs.Migrations;

[Migration(605, "Move API key properties to input settings")]
public class InputSettingsBecomeNested : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (id, doc) in session.Enumerate<JObject>(DraritroDocument.GetIdPrefix<ApiKey>()))
        {
            var settings = doc.ToObject<InputSettings>()!;
            
            if (doc.TryGetValue("InputFilter", out var inputFilter))
            {
                settings.Filter = inputFilter.ToObject<DescriptiveFilter>();
            }
            
            doc["InputSettings"] = JObject.FromObject(settings);
            
            session.Import(id, DraritroSerializer.UnsafeSerialize(doc));
        }
    }
}
