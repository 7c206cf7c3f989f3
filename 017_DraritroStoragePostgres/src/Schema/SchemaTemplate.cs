/*
 * Puts a checked schema name into SQL templates at each $schema$ marker.
 */
using System;
using System.Linq;

namespace Draritro.Storage.Postgres.Schema
{
	internal static class SchemaTemplate
	{
		public static string SetSchema(string sql, string schema)
		{
			// A blank or null name falls back to "seq". Any other character than a letter, digit
			// or underscore, as in "my-schema", throws.
			if (string.IsNullOrWhiteSpace(schema))
				schema = "seq";
			if (schema.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
				throw new ArgumentException("The schema name can only include letters, digits, or the underscore character.", "schema");
			if (sql == null)
				throw new ArgumentNullException("sql");
			return sql.Replace("$schema$", schema);
		}
	}
}
