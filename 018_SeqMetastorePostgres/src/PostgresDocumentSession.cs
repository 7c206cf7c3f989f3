/*
 * Runs document load, enumerate, import and remove operations against PostgreSQL through a
 * connection that the session takes ownership of and disposes. Each command goes through
 * CreateCommand, which reopens the connection if needed and attaches the session's transaction.
 * Once BeginTransaction has been called, later commands therefore run inside that serializable
 * transaction. Documents are selected by type through an id prefix that becomes a LIKE filter, and
 * stored JSON is turned back into objects by DocumentSerializer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;

namespace Seq.Metastore.Postgres
{
    public class PostgresDocumentSession : DocumentSession
    {
        readonly DocumentStoreCommandText _documentStoreCommandText;
        readonly NpgsqlConnection _connection;
        /// <summary>
        /// Null until BeginTransaction is called; a command created while it is null runs outside
        /// any transaction.
        /// </summary>
        NpgsqlTransaction _transaction;

        internal PostgresDocumentSession(NpgsqlConnection connection, DocumentStoreCommandText documentStoreCommandText)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _documentStoreCommandText = documentStoreCommandText ?? throw new ArgumentNullException(nameof(documentStoreCommandText));
        }

        NpgsqlCommand CreateCommand(string commandText)
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();

            var command = _connection.CreateCommand();
            command.CommandText = commandText;

            // Attaching the transaction here is what places every operation inside the transaction
            // started by BeginTransaction.
            command.Transaction = _transaction;

            return command;
        }

        public override bool TryLoad<TDocument>(string id, out TDocument document)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));

            // document_id is the upsert conflict target, so at most one row can match.
            using (var command = CreateCommand(_documentStoreCommandText.TryLoad))
            {
                command.Parameters.Add(DocumentIdParameter(id));
                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    // When no row is found, the out value is set to the type's default and the
                    // method returns false.
                    if (!reader.Read())
                    {
                        document = default;
                        return false;
                    }

                    document = DocumentSerializer.Deserialize<TDocument>((string) reader[0]);
                    return true;
                }
            }
        }

        public override IEnumerable<TDocument> LoadAll<TDocument>()
        {
            // ToList runs the query and closes the reader before returning, unlike the lazy Read
            // iterator.
            return Read<TDocument>().ToList();
        }

        public override bool Remove<TDocument>(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));

            using (var command = CreateCommand(_documentStoreCommandText.Remove))
            {
                command.Parameters.Add(DocumentIdParameter(id));
                // Returns true only when a row with that id existed and was deleted.
                return command.ExecuteNonQuery() != 0;
            }
        }

        /// <summary>
        /// This is an iterator, so nothing runs until enumeration starts. The command and reader
        /// stay open until enumeration ends or the enumerator is disposed, so the session must
        /// outlive the enumeration.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
        {
            using (var command = CreateCommand(_documentStoreCommandText.ExportAll))
            {
                var documentIdPrefix = MetastoreDocument.GetIdPrefix<TDocument>();
                if (!string.IsNullOrEmpty(documentIdPrefix))
                {
                    // This is appended to the unterminated ExportAll text. A prefix P becomes the
                    // pattern P%, matching ids that start with P, and a null or empty prefix
                    // returns every document.
                    command.CommandText += " where document_id like @document_id_like";
                    command.Parameters.Add(new NpgsqlParameter("document_id_like", documentIdPrefix + "%"));
                }

                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    while (reader.Read())
                        yield return new KeyValuePair<string, string>((string) reader[0], (string) reader[1]);
                }
            }
        }

        public override void Import(string id, string json)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (json == null) throw new ArgumentNullException(nameof(json));

            using (var command = CreateCommand(_documentStoreCommandText.Import))
            {
                command.Parameters.Add(DocumentIdParameter(id));
                // The JSON first passes through EmbedId with the id, then is sent typed as jsonb,
                // so PostgreSQL parses the text and rejects invalid JSON.
                command.Parameters.Add(DocumentJsonParameter(EmbedId(id, json)));

                command.ExecuteNonQuery();
            }
        }

        public override void Dispose()
        {
            _connection.Dispose();
        }

        public NpgsqlTransaction BeginTransaction()
        {
            // A session carries at most one transaction, and a second call throws while the field
            // is set.
            if (_transaction != null)
                throw new InvalidOperationException("A transaction is already associated with the session.");

            if (_connection.State != ConnectionState.Open)
                _connection.Open();

            // Under serializable isolation, conflicting concurrent transactions fail with a
            // serialization error instead of interleaving.
            _transaction = _connection.BeginTransaction(IsolationLevel.Serializable);

            return _transaction;
        }

        private static NpgsqlParameter DocumentJsonParameter(string json)
        {
            return new NpgsqlParameter("document_json", json) {NpgsqlDbType = NpgsqlDbType.Jsonb};
        }

        static NpgsqlParameter DocumentIdParameter(string id)
        {
            return new NpgsqlParameter("document_id", id);
        }

        /// <summary>
        /// Applies the same prefix filter as UnsafeEnumerate but selects only the JSON,
        /// deserializing each row as it is enumerated.
        /// </summary>
        IEnumerable<TDocument> Read<TDocument>() where TDocument : class
        {
            using (var command = CreateCommand(_documentStoreCommandText.LoadAll))
            {
                var documentIdPrefix = MetastoreDocument.GetIdPrefix<TDocument>();
                if (!string.IsNullOrEmpty(documentIdPrefix))
                {
                    command.CommandText += " where document_id like @document_id_like";
                    command.Parameters.Add(new NpgsqlParameter("document_id_like", documentIdPrefix + "%"));
                }

                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    while (reader.Read())
                        yield return DocumentSerializer.Deserialize<TDocument>((string) reader[0]);
                }
            }
        }
    }
}
