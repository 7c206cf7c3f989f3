/*
 * Builds the SQL text for each document operation once, with the schema marker already replaced,
 * so sessions reuse the same strings. Every statement reads or writes the DocumentId and
 * DocumentJson columns of one Documents table.
 */
using Draritro.Storage.MSSql.Schema;

namespace Draritro.Storage.MSSql
{
    internal class CommandText
    {
        public CommandText(string? schema = null)
        {
            // Upsert: updates the JSON of an existing id and otherwise inserts a new row, so
            // importing the same id twice still leaves one row.
            Import = SchemaTemplate.SetSchema(@"
                merge $schema$.Documents as [target] 
                using (select @DocumentId as DocumentId, @DocumentJson as DocumentJson) as [source] on [target].DocumentId = [source].DocumentId 
                    when matched then update set [target].DocumentJson = [source].DocumentJson 
                    when not matched then insert (DocumentId, DocumentJson) values ([source].DocumentId, [source].DocumentJson);
                ", schema);
            ExportAll = SchemaTemplate.SetSchema("select DocumentId, DocumentJson from $schema$.Documents", schema);
            Remove = SchemaTemplate.SetSchema("delete from $schema$.Documents where DocumentId = @DocumentId", schema);
            // There is no where clause here; sessions may append an id prefix filter to this text.
            LoadAll = SchemaTemplate.SetSchema("select DocumentJson from $schema$.Documents", schema);
            TryLoad = SchemaTemplate.SetSchema("select DocumentJson from $schema$.Documents where DocumentId = @DocumentId", schema);
        }

        public string Import { get; }

        public string ExportAll { get; }

        /// <summary>
        /// Enumerating reads the same id and JSON columns as exporting.
        /// </summary>
        public string Enumerate => ExportAll;

        public string Remove { get; }

        public string LoadAll { get; }

        public string TryLoad { get; }
    }
}
