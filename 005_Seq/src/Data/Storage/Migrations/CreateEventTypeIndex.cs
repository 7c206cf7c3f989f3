/*
 * Adds the built-in @EventType expression index, as built by BuiltInExpressionIndexes.EventType,
 * to the store.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Storage.Migrations;

[Migration(20240202, "Create the @EventType index")]
class CreateEventTypeIndex : IMigration
{
    public void Apply(DocumentSession session)
    {
        session.Create(BuiltInExpressionIndexes.EventType());
    }
}
