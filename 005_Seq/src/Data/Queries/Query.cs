using System.ComponentModel;
using Newtonsoft.Json;
using Seq.Metastore.Documents;

namespace Seq.Data.Queries;

/// <summary>
/// The id prefix "sqlquery-" sets saved queries apart from other documents.
/// </summary>
[MetastoreDocument(IdPrefix="sqlquery-", RelaxedVersioning=true)]
public class Query : Document, ISharableDocument, IVersionedDocument, IProtectableDocument, ITitledDocument
{
    string _title, _sql;

    /// <summary>
    /// Create an empty instance.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public Query()
    {
    }

    /// <summary>
    /// Create a new query.
    /// </summary>
    /// <param name="title">The title of the query.</param>
    /// <param name="sql">The SQL expression.</param>
    public Query(string title, string sql)
    {
        // Sql is set before Title; either one throws on invalid input, so a bad value never yields
        // a usable query.
        Sql = sql;
        Title = title;
    }

    /// <summary>
    /// The title of the query.
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A title is required.");
            _title = value;
        }
    }
    
    public string? Description { get; set; }

    /// <summary>
    /// The SQL expression.
    /// </summary>
    public string Sql
    {
        get => _sql;
        // Null is rejected, but an empty string is accepted.
        set => _sql = value ?? throw new ArgumentNullException(nameof(value));
    }
    
    public bool IsProtected { get; set; }
    
    public string? OwnerId { get; set; }
    
    #region Versioning for ISharableDocument

    /// <summary>
    /// A version of 1 is left out when serialized, so documents without the field read back as
    /// version 1.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(1), JsonConverter(typeof(DocumentVersionConverter))]
    public int Version { get; private set; }

    /// <explicitdoc/>
    int IVersionedDocument.Version { get => Version; set => Version = value; }

    #endregion
}
