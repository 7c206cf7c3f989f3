/*
 * Stored SQL query with a required title, optional description and query text.
 */
using System;

namespace Seq.Server.Data.Documents.SqlQueries
{
    public class SqlQuery : Document
    {
        string _sql, _title;

        [Obsolete("Persistence constructor")]
        public SqlQuery()
        {
        }

        public SqlQuery(string title, string sql)
        {
            // Sql is assigned before Title, so a null sql throws ArgumentNullException before the
            // title is checked.
            Sql = sql;
            Title = title;
        }

        public string Title
        {
            get => _title;
            set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title is required") : value;
        }
        public string? Description { get; set; }

        public string Sql
        {
            get => _sql;
            // Only null is rejected; an empty query string is accepted, unlike Title, which
            // refuses whitespace.
            set => _sql = value ?? throw new ArgumentNullException(nameof(value));
        }
    }
}
