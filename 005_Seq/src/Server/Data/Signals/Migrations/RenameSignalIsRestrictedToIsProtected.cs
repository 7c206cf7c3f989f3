/*
 * Gives each signal document an IsProtected value copied from IsRestricted, then reimports the
 * document under its same id.
 */
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Serialization;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(500, "Rename `Signal.IsRestricted` to `IsProtected`")]
class RenameSignalIsRestrictedToIsProtected : IMigration
{
    public void Apply(DocumentSession session)
    {
        var prefix = DraritroDocument.GetIdPrefix<Signal>();
        foreach (var (docId, doc) in session.Enumerate<dynamic>(prefix))
        {
            // When IsRestricted reads as null, IsProtected is set to false.
            doc.IsProtected = doc.IsRestricted ?? new JValue(false);
            // The document is serialized as raw JSON and imported, which writes it back with the
            // added property.
            session.Import(docId, DraritroSerializer.UnsafeSerialize(doc));
        }
    }
}
