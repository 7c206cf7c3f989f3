/*
 * Runs the embedded initial-schema SQL against the database, retrying the connection until it
 * opens or the attempts run out.
 */
using System;
using System.Threading;
using Npgsql;
using Draritro.Storage.Postgres.Util;
using Serilog;

namespace Draritro.Storage.Postgres.Schema
{
	public class SchemaUp
	{
		public static void Apply(string connectionString, string schema = null)
		{
			if (connectionString == null)
				throw new ArgumentNullException("connectionString");
			var log = Log.ForContext<SchemaUp>();
			var commandText = ManifestResources.LoadText("Resources.InitialSchema.sql");
			NpgsqlConnection connection = null;
			var attempt = 0;
			// There are up to 10 attempts, 3 seconds apart. Failures 1 to 9 log a warning and
			// sleep; the tenth logs an error and rethrows the original exception, after about 27
			// seconds of sleeping in total.
			while (true)
			{
				try
				{
					connection = new NpgsqlConnection(connectionString);
					connection.Open();
				}
				catch (Exception x)
				{
					connection?.Dispose();
					attempt++;
					if (attempt >= 10)
					{
						log.Error(x, "Failed to connect to PostgreSQL metastore");
						throw;
					}
					log.Warning(x, "PostgreSQL metastore connection failed; retrying");
					Thread.Sleep(TimeSpan.FromSeconds(3));
					continue;
				}
				break;
			}
			using (connection)
			using (var command = connection.CreateCommand())
			{
				command.CommandText = SchemaTemplate.SetSchema(commandText, schema);
				command.ExecuteNonQuery();
			}
		}
	}
}
