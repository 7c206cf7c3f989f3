/*
 * Holds the statement texts for a document table keyed by DocumentId, with the schema applied
 * through SchemaTemplate.SetSchema.
 */
using Seq.Metastore.MSSql.Schema;

namespace Seq.Metastore.MSSql;

class DocumentStoreCommandText
{
    public DocumentStoreCommandText(string schema = null)
    {
        // This is an upsert through MERGE: an existing DocumentId has its JSON replaced and a new
        // one is inserted, so importing the same document twice leaves one row.
        Import = SchemaTemplate.SetSchema(@"
                merge $schema$.Documents as [target] 
                using (select @DocumentId as DocumentId, @DocumentJson as DocumentJson) as [source] on [target].DocumentId = [source].DocumentId 
                    when matched then update set [target].DocumentJson = [source].DocumentJson 
                    when not matched then insert (DocumentId, DocumentJson) values ([source].DocumentId, [source].DocumentJson);
                ", schema);
        // ExportAll also returns DocumentId, which Import takes as its key. LoadAll and TryLoad
        // return only the JSON.
        ExportAll = SchemaTemplate.SetSchema(@"select DocumentId, DocumentJson from $schema$.Documents", schema);
        Remove = SchemaTemplate.SetSchema(@"delete from $schema$.Documents where DocumentId = @DocumentId", schema);
        LoadAll = SchemaTemplate.SetSchema(@"select DocumentJson from $schema$.Documents", schema);
        TryLoad = SchemaTemplate.SetSchema(@"select DocumentJson from $schema$.Documents where DocumentId = @DocumentId", schema);
    }

    public string Import { get; }
    public string ExportAll { get; }
    public string Remove { get; }
    public string LoadAll { get; }
    public string TryLoad { get; }
}
