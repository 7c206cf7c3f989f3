/*
 * Reads, writes and deletes JSON documents keyed by id over one connection, which the session owns
 * and disposes. Each public method builds its command through CreateCommand, which opens the
 * connection on first use and attaches any transaction started by BeginTransaction. Methods that
 * load by type narrow the rows with that type's id prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using Draritro.Documents;
using Draritro.Serialization;

namespace Draritro.Storage.Postgres
{
	public class PostgresDocumentSession : DocumentSession
	{
		private readonly CommandText _commandText;
		private readonly NpgsqlConnection _connection;
		/// <summary>
		/// This stays null until BeginTransaction sets it, and it is never cleared afterwards.
		/// Every later command joins it, and a second BeginTransaction call throws.
		/// </summary>
		private NpgsqlTransaction _transaction;


		internal PostgresDocumentSession(NpgsqlConnection connection, CommandText commandText)
		{
			if (connection is null)
				throw new ArgumentNullException("connection");
			if (commandText is null)
				throw new ArgumentNullException("commandText");
			_connection = connection;
			_commandText = commandText;
		}


		private NpgsqlCommand CreateCommand(string commandText)
		{
			// Opening lazily means that building a session costs no round trip; later commands
			// reuse the open connection.
			if (_connection.State != ConnectionState.Open)
				_connection.Open();
			var command = _connection.CreateCommand();
			command.CommandText = commandText;
			command.Transaction = _transaction;
			return command;
		}


		public override bool TryLoad<TDocument>(string id, out TDocument document)
		{
			if (id == null)
				throw new ArgumentNullException("id");
			using (var command = CreateCommand(_commandText.TryLoad))
			{
				command.Parameters.Add(DocumentIdParameter(id));
				using (var reader = command.ExecuteReader(CommandBehavior.Default))
				{
					// When no row has this id, the method returns false with a default document
					// instead of throwing.
					if (!reader.Read())
					{
						document = default(TDocument);
						return false;
					}
					var json = (string)reader[0];
					document = DraritroSerializer.Deserialize<TDocument>(json);
					return true;
				}
			}
		}


		/// <summary>
		/// ToList closes the reader and the command before the caller iterates, instead of holding
		/// them open through a lazy sequence.
		/// </summary>
		public override IEnumerable<TDocument> LoadAll<TDocument>() => EnumerateDocuments<TDocument>().ToList();


		public override bool Remove<TDocument>(string id)
		{
			if (id == null)
				throw new ArgumentNullException("id");
			using (var command = CreateCommand(_commandText.Remove))
			{
				command.Parameters.Add(DocumentIdParameter(id));
				// The affected-row count shows whether a row with this id existed. TDocument does
				// no filtering here, so the id alone decides what is deleted.
				return command.ExecuteNonQuery() != 0;
			}
		}


		public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
		{
			using (var command = CreateCommand(_commandText.ExportAll))
			{
				var prefix = DraritroDocument.GetIdPrefix<TDocument>();
				// With prefix "doc-", the pattern "doc-%" keeps only ids that start with that
				// prefix. An empty prefix leaves every row in the result.
				if (!string.IsNullOrEmpty(prefix))
				{
					command.CommandText += " where document_id like @document_id_like";
					command.Parameters.Add(new NpgsqlParameter("document_id_like", prefix + "%"));
				}
				// This sequence is not materialized, so the reader and the connection stay busy
				// until enumeration ends or the enumerator is disposed.
				using (var reader = command.ExecuteReader(CommandBehavior.Default))
					while (reader.Read())
					{
						var id = (string)reader[0];
						var json = (string)reader[1];
						yield return new KeyValuePair<string, string>(id, json);
					}
			}
		}


		public override void Import(string id, string json)
		{
			if (id == null)
				throw new ArgumentNullException("id");
			if (json == null)
				throw new ArgumentNullException("json");
			using (var command = CreateCommand(_commandText.Import))
			{
				command.Parameters.Add(DocumentIdParameter(id));
				command.Parameters.Add(DocumentJsonParameter(json));
				command.ExecuteNonQuery();
			}
		}


		public override void Dispose() => _connection.Dispose();


		public NpgsqlTransaction BeginTransaction()
		{
			if (_transaction != null)
				throw new InvalidOperationException("A transaction is already associated with the session.");
			if (_connection.State != ConnectionState.Open)
				_connection.Open();
			// With Serializable isolation, concurrent transactions that would conflict make the
			// server raise an error instead of interleaving.
			return _transaction = _connection.BeginTransaction(IsolationLevel.Serializable);
		}


		private static NpgsqlParameter DocumentJsonParameter(string json) => new NpgsqlParameter("document_json", json) { NpgsqlDbType = NpgsqlDbType.Json };


		private static NpgsqlParameter DocumentIdParameter(string id) => new NpgsqlParameter("document_id", id);


		private IEnumerable<TDocument> EnumerateDocuments<TDocument>() where TDocument : class
		{
			using (var command = CreateCommand(_commandText.LoadAll))
			{
				var prefix = DraritroDocument.GetIdPrefix<TDocument>();
				// This is the same id-prefix filter that UnsafeEnumerate uses.
				if (!string.IsNullOrEmpty(prefix))
				{
					command.CommandText += " where document_id like @document_id_like";
					command.Parameters.Add(new NpgsqlParameter("document_id_like", prefix + "%"));
				}
				using (var reader = command.ExecuteReader(CommandBehavior.Default))
					while (reader.Read())
					{
						var json = (string)reader[0];
						yield return DraritroSerializer.Deserialize<TDocument>(json);
					}
			}
		}
	}
}
