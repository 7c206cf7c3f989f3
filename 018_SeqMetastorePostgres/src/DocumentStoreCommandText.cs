/*
 * Holds the SQL for the documents table, where each row pairs a document_id with its JSON; the
 * texts use named @ parameters and a schema marker that is given to SetSchema.
 */
using Seq.Metastore.Postgres.Schema;

namespace Seq.Metastore.Postgres
{
    class DocumentStoreCommandText
    {
        public DocumentStoreCommandText(string schema = null)
        {
            // The conflict on document_id replaces the stored JSON, so importing the same id twice
            // keeps only the latest.
            Import = SchemaTemplate.SetSchema(@"
                insert into $schema$.documents
                values (@document_id, @document_json)
                on conflict (document_id) do update set document_json = @document_json
                ", schema);

            // ExportAll and LoadAll end without a terminator because the session can append a
            // where clause that filters by id prefix.
            ExportAll = SchemaTemplate.SetSchema("select document_id, document_json from $schema$.documents", schema);

            Remove = SchemaTemplate.SetSchema("delete from $schema$.documents where document_id = @document_id", schema);

            LoadAll = SchemaTemplate.SetSchema("select document_json from $schema$.documents", schema);

            TryLoad = SchemaTemplate.SetSchema("select document_json from $schema$.documents where document_id = @document_id", schema);
        }

        public string Import { get; }
        public string ExportAll { get; }
        public string Remove { get; }
        public string LoadAll { get; }
        public string TryLoad { get; }
    }
}
