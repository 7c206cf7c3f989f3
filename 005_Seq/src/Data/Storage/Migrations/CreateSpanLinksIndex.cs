/*
 * Adds the built-in @SpanLinks expression index, as built by BuiltInExpressionIndexes.SpanLinks,
 * to the store.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Storage.Migrations;

[Migration(20261110, "create the @SpanLinks index")]
class CreateSpanLinksIndex : IMigration
{
    public void Apply(DocumentSession session)
    {
        session.Create(BuiltInExpressionIndexes.SpanLinks());
    }
}
