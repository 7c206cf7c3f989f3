using System;

namespace Seq.Server.Data.SqlQueries;
    
/// <summary>
/// Title must not be blank and Sql must not be null. The setters enforce this on every assignment,
/// including in the constructor.
/// </summary>
public class SqlQuery : Document, ISharableDocument, IVersionedDocument, IProtectableDocument, ITitledDocument
{
    /// <summary>
    /// Prior to this version, clients have set the Version property before saving edits; it is app-managed. Starting from version 1,
    /// the server tracks the version number and no edits are allowed when the supplied version and the document version are not the
    /// same.
    /// </summary>
    public int Version { get; set; } = 1;

    string? _title;

    string? _sql;

    [Obsolete("Persistence constructor")]
    public SqlQuery()
    {
    }

    public SqlQuery(string title, string sql)
    {
        Sql = sql;
        Title = title;
    }

    public string? Title
    {
        get { return _title; }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title is required");
            _title = value;
        }
    }

    public string? Description { get; set; }

    public string Sql
    {
        get { return _sql!; }
        set
        {
            // Empty SQL is allowed. Only null is refused.
            if (value == null) throw new ArgumentNullException("value");
            _sql = value;
        }
    }

    public bool IsProtected { get; set; }

    public string? OwnerId { get; set; }
}
