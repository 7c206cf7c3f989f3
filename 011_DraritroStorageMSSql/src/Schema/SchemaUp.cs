/*
 * Connects to SQL Server with retries, then runs the embedded initial schema script with the
 * schema name substituted.
 */
using System;
using System.Threading;
using Microsoft.Data.SqlClient;
using Draritro.Storage.MSSql.Util;
using Serilog;

namespace Draritro.Storage.MSSql.Schema
{
    public class SchemaUp
    {
        public static void Apply(string connectionString, string? schema = null, string? accessToken = null)
        {
            if (connectionString == null)
                throw new ArgumentNullException(nameof(connectionString));
            var log = Log.ForContext<SchemaUp>();
            // The script is loaded before connecting, so a missing resource fails without any
            // connection attempt.
            var initialSchemaSql = ManifestResources.LoadText("Resources.InitialSchema.sql");
            SqlConnection? connection = null;
            // Allows up to 10 attempts, 3 seconds apart, which is about 27 seconds of waiting
            // before the tenth failure is logged and rethrown. Each failed connection is disposed
            // before the next attempt.
            for (var retryCount = 1; ; retryCount++)
            {
                try
                {
                    connection = new SqlConnection(connectionString);
                    if (accessToken != null)
                        connection.AccessToken = accessToken;
                    connection.Open();
                    break;
                }
                catch (Exception ex)
                {
                    connection?.Dispose();
                    if (retryCount >= 10)
                    {
                        log.Error(ex, "Failed to connect to SQL Server metastore");
                        throw;
                    }
                    log.Warning(ex, "SQL Server metastore connection failed; retrying");
                    Thread.Sleep(TimeSpan.FromSeconds(3));
                }
            }
            // The loop exits only through break after a successful Open, so the connection is open
            // here. Both the connection and the command are disposed after the script runs.
            using (connection)
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = SchemaTemplate.SetSchema(initialSchemaSql, schema);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
