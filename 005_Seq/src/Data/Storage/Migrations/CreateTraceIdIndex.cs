/*
 * Adds the built-in @TraceId expression index, as built by BuiltInExpressionIndexes.TraceId, to
 * the store.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Storage.Migrations;

[Migration(20231205, "create the @TraceId index")]
class CreateTraceIdIndex : IMigration
{
    public void Apply(DocumentSession session)
    {
        session.Create(BuiltInExpressionIndexes.TraceId());
    }
}
