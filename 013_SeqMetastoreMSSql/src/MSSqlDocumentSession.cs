/*
 * Reads, removes and imports JSON documents in SQL Server through one connection that is opened
 * the first time a command needs it. Each operation builds a SqlCommand from the prepared command
 * text, binds parameters by name and reads the JSON from the first column of the result, or the id
 * and JSON for the export path. Once BeginTransaction has run, every later command joins that
 * serializable transaction. The session owns the connection and disposes it, but committing stays
 * with the caller, who holds the transaction that BeginTransaction returns.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.SqlClient;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;

namespace Seq.Metastore.MSSql;

public sealed class MSSqlDocumentSession : DocumentSession
{
    readonly DocumentStoreCommandText _documentStoreCommandText;
    readonly SqlConnection _connection;
    /// <summary>
    /// Null until BeginTransaction sets it. It is never cleared, so one session can carry at most
    /// one transaction.
    /// </summary>
    SqlTransaction? _transaction;

    internal MSSqlDocumentSession(
        SqlConnection connection,
        DocumentStoreCommandText documentStoreCommandText)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _documentStoreCommandText = documentStoreCommandText ?? throw new ArgumentNullException(nameof(documentStoreCommandText));
    }

    /// <summary>
    /// Any command on this connection has to carry the pending transaction, because SqlClient
    /// rejects commands on a connection with an open local transaction unless they are enlisted in
    /// it.
    /// </summary>
    SqlCommand CreateCommand(string commandText)
    {
        if (_connection.State != System.Data.ConnectionState.Open)
            _connection.Open();

        var command = _connection.CreateCommand();
        command.CommandText = commandText;
        command.Transaction = _transaction;
        return command;
    }

    public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        using (var command = CreateCommand(_documentStoreCommandText.TryLoad))
        {
            command.Parameters.Add(new SqlParameter("DocumentId", id));
            using (var reader = command.ExecuteReader())
            {
                // An id with no row gives false and a null document rather than an exception.
                if (!reader.Read())
                {
                    document = null;
                    return false;
                }

                // The JSON is expected in the first column. A NULL value there makes this cast
                // throw.
                var documentJson = (string)reader[0];
                document = DocumentSerializer.Deserialize<TDocument>(documentJson);
                return true;
            }
        }
    }

    public override IEnumerable<TDocument> LoadAll<TDocument>()
    {
        // The rows are copied into a list, so the reader and command are disposed before the
        // caller sees any document.
        return LoadAllIter<TDocument>().ToList();
    }

    IEnumerable<TDocument> LoadAllIter<TDocument>() where TDocument : class
    {
        using var command = CreateCommand(_documentStoreCommandText.LoadAll);
        var idPrefix = MetastoreDocument.GetIdPrefix<TDocument>();
        // With a prefix such as "abc-", only rows whose DocumentId matches LIKE 'abc-%' are
        // returned. With no prefix, every row is read.
        if (!string.IsNullOrEmpty(idPrefix))
        {
            // The filter is appended as text, so the LoadAll command text must end where a where
            // clause can follow.
            command.CommandText += " where DocumentId like @DocumentIdLike";
            command.Parameters.Add(new SqlParameter("DocumentIdLike", idPrefix + "%"));
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var documentJson = (string)reader[0];
            var document = DocumentSerializer.Deserialize<TDocument>(documentJson);
            yield return document;
        }
    }

    public override bool Remove<TDocument>(string id)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        using var command = CreateCommand(_documentStoreCommandText.Remove);
        command.Parameters.Add(new SqlParameter("DocumentId", id));
        // True when the delete touched at least one row, and false for an id that was not stored.
        return command.ExecuteNonQuery() != 0;
    }

    /// <summary>
    /// Unlike LoadAll, the results are yielded lazily, so the reader and command stay open until
    /// the caller finishes or disposes the enumeration. Column 0 holds the id and column 1 the raw
    /// JSON.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
    {
        using var command = CreateCommand(_documentStoreCommandText.ExportAll);
        var idPrefix = MetastoreDocument.GetIdPrefix<TDocument>();
        if (!string.IsNullOrEmpty(idPrefix))
        {
            command.CommandText += " where DocumentId like @DocumentIdLike";
            command.Parameters.Add(new SqlParameter("DocumentIdLike", idPrefix + "%"));
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = (string)reader[0];
            var json = (string)reader[1];
            yield return new KeyValuePair<string, string>(id, json);
        }
    }

    public override void Import(string id, string json)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));
        if (json == null)
            throw new ArgumentNullException(nameof(json));

        using var command = CreateCommand(_documentStoreCommandText.Import);
        command.Parameters.Add(new SqlParameter("DocumentId", id));
        command.Parameters.Add(new SqlParameter("DocumentJson", EmbedId(id, json)));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the connection is released. A transaction that was not committed is rolled back when
    /// the connection closes.
    /// </summary>
    public override void Dispose() => _connection.Dispose();

    public SqlTransaction BeginTransaction()
    {
        if (_transaction != null) throw new InvalidOperationException("A transaction is already associated with the session.");
        if (_connection.State != System.Data.ConnectionState.Open)
            _connection.Open();
        // Serializable isolation holds read and write locks until commit.
        return _transaction = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
    }
}
