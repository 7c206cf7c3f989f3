/*
 * Holds the five SQL statements that a document session runs against one documents table. The
 * schema name is put into each statement once, at construction, so every session that shares this
 * object uses the same text.
 */
using Draritro.Storage.Postgres.Schema;


namespace Draritro.Storage.Postgres
{
	internal class CommandText
	{
		public CommandText(string schema = null)
		{
			// This is an upsert: if a row with the same document_id already exists, its JSON is
			// replaced instead of raising a key conflict, which lets Import overwrite a document.
			this.Import = SchemaTemplate.SetSchema("\n                insert into $schema$.documents\n                values (@document_id, @document_json)\n                on conflict (document_id) do update set document_json = @document_json\n                ", schema);
			this.ExportAll = SchemaTemplate.SetSchema("select document_id, document_json from $schema$.documents", schema);
			this.Remove = SchemaTemplate.SetSchema("delete from $schema$.documents where document_id = @document_id", schema);
			this.LoadAll = SchemaTemplate.SetSchema("select document_json from $schema$.documents", schema);
			this.TryLoad = SchemaTemplate.SetSchema("select document_json from $schema$.documents where document_id = @document_id", schema);
		}


		public string Import { get; }
		public string ExportAll { get; }
		public string Remove { get; }
		public string LoadAll { get; }
		public string TryLoad { get; }
	}
}
