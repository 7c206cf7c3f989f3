/*
 * Puts a schema name into SQL text at every "$schema$" marker. A blank name becomes "seq", and any
 * name containing characters other than letters, digits or underscores is rejected, because the
 * name is inserted unquoted.
 */
using System;
using System.Linq;

namespace Seq.Metastore.Postgres.Schema;

static class SchemaTemplate
{
    public static string SetSchema(string sql, string schema)
    {
        if (string.IsNullOrWhiteSpace(schema)) schema = "seq";
        if (schema.Any(c => !char.IsLetterOrDigit(c) && c != '_')) throw new ArgumentException("The schema name can only include letters, digits, or the underscore character.", nameof(schema));
        if (sql == null) throw new ArgumentNullException(nameof(sql));
        return sql.Replace("$schema$", schema);
    }
}
