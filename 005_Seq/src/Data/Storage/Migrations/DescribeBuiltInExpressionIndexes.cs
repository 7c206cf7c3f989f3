/*
 * Gives every expression index with a blank Description the text "Automatically created". Every
 * index is stored, whether it changed or not.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Storage.Migrations;

[Migration(20240404, "Set descriptions on expression indexes")]
class DescribeBuiltInExpressionIndexes : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var field in session.LoadAll<ExpressionIndex>())
        {
            if (string.IsNullOrWhiteSpace(field.Description))
                field.Description = "Automatically created";
            session.Store(field);
        }
    }
}
