/*
 * Puts a schema name into SQL text by replacing every "$schema$" marker, using dbo when no name is
 * given.
 */
using System;
using System.Linq;

namespace Draritro.Storage.MSSql.Schema
{
    internal static class SchemaTemplate
    {
        public static string SetSchema(string sql, string? schema)
        {
            if (string.IsNullOrWhiteSpace(schema))
            {
                schema = "dbo";
            }
            else if (schema.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            {
                throw new ArgumentException("The schema name can only include letters, digits, or the underscore character.", nameof(schema));
            }
            return sql?.Replace("$schema$", schema) ?? throw new ArgumentNullException(nameof(sql));
        }
    }
}
