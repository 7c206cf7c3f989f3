/*
 * Runs document reads, deletes and upserts against SQL Server through one connection that the
 * session owns. Every operation goes through CreateCommand, which opens the connection on first
 * use and attaches the session's transaction, if one was begun, so later commands join it.
 * Documents are stored as JSON text keyed by id and turned into objects by DraritroSerializer.
 * Disposing the session disposes the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Data.SqlClient;
using Draritro.Documents;
using Draritro.Serialization;

namespace Draritro.Storage.MSSql
{
    public sealed class MSSqlDocumentSession : DocumentSession
    {
        private readonly CommandText _commandText;
        private readonly SqlConnection _connection;
        /// <summary>
        /// Null until BeginTransaction runs; once set, this class never clears it.
        /// </summary>
        private SqlTransaction? _transaction;

        internal MSSqlDocumentSession(SqlConnection connection, CommandText commandText)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _commandText = commandText ?? throw new ArgumentNullException(nameof(commandText));
        }

        private SqlCommand CreateCommand(string commandText)
        {
            // The connection opens lazily, so a session that runs no command never connects.
            if (_connection.State != System.Data.ConnectionState.Open)
            {
                _connection.Open();
            }
            var command = _connection.CreateCommand();
            command.CommandText = commandText;
            // SqlClient rejects a command that lacks this while its connection has a pending local
            // transaction; null is accepted when there is none.
            command.Transaction = _transaction;
            return command;
        }

        public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            using (var cmd = CreateCommand(_commandText.TryLoad))
            {
                cmd.Parameters.Add(new SqlParameter("DocumentId", id));
                using (var reader = cmd.ExecuteReader())
                {
                    // Only the first row is read; a missing id gives false and a null document.
                    if (!reader.Read())
                    {
                        document = default;
                        return false;
                    }
                    var documentJson = (string)reader[0];
                    document = DraritroSerializer.Deserialize<TDocument>(documentJson);
                    return true;
                }
            }
        }

        /// <summary>
        /// ToList runs the iterator to the end, so the reader and command are disposed before
        /// LoadAll returns rather than when the caller finishes.
        /// </summary>
        public override IEnumerable<TDocument> LoadAll<TDocument>() => LoadAllIter<TDocument>().ToList();
        private IEnumerable<TDocument> LoadAllIter<TDocument>() where TDocument : class
        {
            using (var cmd = CreateCommand(_commandText.LoadAll))
            {
                var idPrefix = DraritroDocument.GetIdPrefix<TDocument>();
                // Narrows rows to the type's id prefix: with the prefix "order-", the parameter
                // becomes "order-%". An empty or null prefix loads every document in the table.
                if (!string.IsNullOrEmpty(idPrefix))
                {
                    cmd.CommandText += " where DocumentId like @DocumentIdLike";
                    cmd.Parameters.Add(new SqlParameter("DocumentIdLike", idPrefix + "%"));
                }
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var documentJson = (string)reader[0];
                        var document = DraritroSerializer.Deserialize<TDocument>(documentJson)!;
                        yield return document;
                    }
                }
            }
        }

        public override bool Remove<TDocument>(string id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            using (var cmd = CreateCommand(_commandText.Remove))
            {
                cmd.Parameters.Add(new SqlParameter("DocumentId", id));
                // True when at least one row was deleted, and false when no document had that id.
                return cmd.ExecuteNonQuery() != 0;
            }
        }

        /// <summary>
        /// Unlike LoadAll, this stays lazy: the reader holds the session's connection until the
        /// caller finishes or disposes the enumeration. Rows come back as raw id and JSON pairs.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
        {
            using (var cmd = CreateCommand(_commandText.ExportAll))
            {
                var idPrefix = DraritroDocument.GetIdPrefix<TDocument>();
                if (!string.IsNullOrEmpty(idPrefix))
                {
                    cmd.CommandText += " where DocumentId like @DocumentIdLike";
                    cmd.Parameters.Add(new SqlParameter("DocumentIdLike", idPrefix + "%"));
                }
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var documentId = (string)reader[0];
                        var documentJson = (string)reader[1];
                        yield return new KeyValuePair<string, string>(documentId, documentJson);
                    }
                }
            }
        }

        public override void Import(string id, string json)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            if (json == null)
                throw new ArgumentNullException(nameof(json));

            using (var cmd = CreateCommand(_commandText.Import))
            {
                cmd.Parameters.Add(new SqlParameter("DocumentId", id));
                cmd.Parameters.Add(new SqlParameter("DocumentJson", json));
                // Writes the JSON as given, without deserializing it.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the connection is disposed; any uncommitted transaction on it ends with the
        /// connection and is rolled back.
        /// </summary>
        public override void Dispose() => _connection.Dispose();

        public SqlTransaction BeginTransaction()
        {
            if (_transaction != null)
                throw new InvalidOperationException("A transaction is already associated with the session.");
            if (_connection.State != System.Data.ConnectionState.Open)
            {
                _connection.Open();
            }
            // Serializable isolation keeps range locks until commit, so reads inside the
            // transaction see no concurrent inserts or changes. Storing the transaction lets
            // CreateCommand attach it to later commands.
            return _transaction = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        }
    }
}
