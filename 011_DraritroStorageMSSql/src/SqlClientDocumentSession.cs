using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Serialization;

namespace Draritro.Storage.MSSql
{
    /// <summary>
    /// Represents a session with a SQL Server document store.
    /// </summary>
    public class SqlClientDocumentSession
        : DocumentSession
    {
        /// <summary>
        /// Holds the SQL for each operation; EnumerateIter and ExportAll append a where clause to
        /// the command's copy of the text, so the shared instance is left unchanged.
        /// </summary>
        private readonly CommandText _commandText;
        private readonly SqlConnection _connection;
        private readonly string _tag;

        /// <summary>
        /// Set once by BeginTransaction and never cleared, so a session carries at most one
        /// transaction for its whole life.
        /// </summary>
        private SqlTransaction _transaction;

        /// <summary>
        /// The session owns the connection and disposes it; a null tag is shown as "&lt;no tag&gt;"
        /// in ToString.
        /// </summary>
        internal SqlClientDocumentSession(SqlConnection connection, CommandText commandText, string tag)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _commandText = commandText ?? throw new ArgumentNullException(nameof(commandText));
            _tag = tag ?? "<no tag>";
        }

        /// <summary>
        /// Returns a string that represents the current document session.
        /// </summary>
        /// <returns>
        /// A string that represents the current document session.
        /// </returns>
        public override string ToString()
            => "SQL Server Document Session #" + _tag;

        /// <summary>
        /// Opens the connection on first use, so a session opened for a transaction and one used
        /// without one both work, and attaches the current transaction, which SqlClient requires
        /// for commands on a connection that has one open.
        /// </summary>
        private SqlCommand CreateCommand(string commandText)
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();

            SqlCommand command = _connection.CreateCommand();
            command.CommandText = commandText;
            command.Transaction = _transaction;
            return command;
        }

        /// <summary>
        /// Stores a document in the session.
        /// </summary>
        /// <param name="id">The ID of the document to store.</param>
        /// <param name="document">The document object to store.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="id"/> or <paramref name="document"/> is <c>null</c>.
        /// </exception>
        public override void Store(string id, object document)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            if (document == null)
                throw new ArgumentNullException(nameof(document));

            // Storing is an import of the serialized text, so Store and Import go through the same
            // command and the same null checks.
            Import(id, DraritroSerializer.Serialize(document));
        }

        /// <summary>
        /// Attempts to retrieve a document from the session.
        /// </summary>
        /// <typeparam name="TDocument">The type of the document to retrieve.</typeparam>
        /// <param name="id">The ID of the document to retrieve.</param>
        /// <param name="document">Set to the found document.</param>
        /// <returns>
        /// <c>true</c>, if the document was retrieved; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="id"/> is <c>null</c>.
        /// </exception>
        public override bool TryLoad<TDocument>(string id, out TDocument document)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            using (SqlCommand command = CreateCommand(_commandText.TryLoad))
            {
                command.Parameters.Add(new SqlParameter("DocumentId", id));
                using (SqlDataReader dataReader = command.ExecuteReader())
                {
                    // No row means the ID is absent; the out value is then the type's default,
                    // which is null for reference types.
                    if (!dataReader.Read())
                    {
                        document = default;
                        return false;
                    }
                    else
                    {
                        // The first column is cast to string, so a database null here throws
                        // InvalidCastException rather than returning false.
                        document = DraritroSerializer.Deserialize<TDocument>((string)dataReader[0]);
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an enumerable collection of key-value pairs representing the documents in the session.
        /// </summary>
        /// <typeparam name="TDocument">The document type.</typeparam>
        /// <param name="idPrefix">An optional ID prefix to match.</param>
        /// <returns>
        /// A collection of key-value pairs where the keys are document IDs and the values are the documents themselves.
        /// </returns>
        public override IEnumerable<KeyValuePair<string, TDocument>> Enumerate<TDocument>(string idPrefix = null)
            => EnumerateIter<TDocument>(idPrefix).ToArray();

        private IEnumerable<KeyValuePair<string, TDocument>> EnumerateIter<TDocument>(string idPrefix = null)
        {
            using (SqlCommand command = CreateCommand(_commandText.Enumerate))
            {
                // Only a null prefix falls back to the document type's prefix; passing "" skips
                // that and applies no filter at all.
                if (idPrefix == null)
                    idPrefix = DraritroDocument.GetIdPrefix<TDocument>();
                if (idPrefix != null && idPrefix != "")
                {
                    // The prefix feeds a LIKE pattern, so a "%" or "_" inside it is treated as a
                    // wildcard; for example prefix "a_b" also matches "axb-1".
                    command.CommandText += " where DocumentId like @DocumentIdLike";
                    command.Parameters.Add(new SqlParameter("DocumentIdLike", idPrefix + "%"));
                }

                using (SqlDataReader dataReader = command.ExecuteReader())
                    while (dataReader.Read())
                    {
                        string id = (string)dataReader[0];
                        TDocument value = DraritroSerializer.Deserialize<TDocument>((string)dataReader[1]);
                        yield return new KeyValuePair<string, TDocument>(id, value);
                    }
            }
        }

        /// <summary>
        /// Removes a document from the session.
        /// </summary>
        /// <param name="id">The ID of the document to remove.</param>
        /// <returns><c>true</c> if the document existed and has been removed; otherwise, <c>false</c>.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="id"/> is <c>null</c>.
        /// </exception>
        public override bool Remove(string id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            using (SqlCommand command = CreateCommand(_commandText.Remove))
            {
                command.Parameters.Add(new SqlParameter("DocumentId", id));
                // True when at least one row was affected, so a missing ID gives false instead of
                // an exception.
                return command.ExecuteNonQuery() != 0;
            }
        }

        /// <summary>
        /// Exports all documents of the given type provided they can be converted to and from <see cref="System.String"/>.
        /// </summary>
        /// <typeparam name="TDocument">The document type to filter on.</typeparam>
        /// <returns>A collection of key-value pairs of document IDs and serialized representations.</returns>
        public override IEnumerable<KeyValuePair<string, string>> ExportAll<TDocument>()
        {
            // Unlike Enumerate, this is a lazy iterator, so the command runs only once enumeration
            // starts, and the connection stays busy until enumeration ends or the enumerator is
            // disposed.
            using (SqlCommand command = CreateCommand(_commandText.ExportAll))
            {
                // Always uses the type's prefix; a type without one exports every row, including
                // the migration state.
                string idPrefix = DraritroDocument.GetIdPrefix<TDocument>();
                if (idPrefix != null && idPrefix != "")
                {
                    command.CommandText += " where DocumentId like @DocumentIdLike";
                    command.Parameters.Add(new SqlParameter("DocumentIdLike", $"{idPrefix}%"));
                }

                using (SqlDataReader dataReader = command.ExecuteReader())
                    while (dataReader.Read())
                    {
                        string id = (string)dataReader[0];
                        string json = (string)dataReader[1];
                        yield return new KeyValuePair<string, string>(id, json);
                    }
            }
        }

        /// <summary>
        /// Imports a document to the store.
        /// </summary>
        /// <param name="id">The ID of the document to import.</param>
        /// <param name="json">
        /// The JSON representation of the given document. The document can have any type provided it can be deserialized <see cref="System.String"/>.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="id"/> or <paramref name="json"/> is <c>null</c>.
        /// </exception>
        public override void Import(string id, string json)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            if (json == null)
                throw new ArgumentNullException(nameof(json));

            using (SqlCommand command = CreateCommand(_commandText.Import))
            {
                command.Parameters.Add(new SqlParameter("DocumentId", id));
                command.Parameters.Add(new SqlParameter("DocumentJson", json));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Disposes the document session.
        /// </summary>
        public override void Dispose()
        {
            // Disposing the connection ends any uncommitted transaction on it, which is rolled
            // back.
            _connection.Dispose();
        }

        /// <summary>
        /// Begins a transaction on the document store.
        /// </summary>
        /// <returns>An instance of <see cref="SqlTransaction"/> for the transaction.</returns>
        /// <exception cref="System.InvalidOperationException">
        /// A transaction is already associated with the session.
        /// </exception>
        public SqlTransaction BeginTransaction()
        {
            // A second call is refused even after the first transaction was committed, because the
            // field is never reset.
            if (_transaction != null)
                throw new InvalidOperationException("A transaction is already associated with the session.");

            if (_connection.State != ConnectionState.Open)
                _connection.Open();

            // Serializable isolation holds range locks until commit, so concurrent writers to rows
            // this transaction read are blocked.
            return _transaction = _connection.BeginTransaction(IsolationLevel.Serializable);
        }
    }
}
