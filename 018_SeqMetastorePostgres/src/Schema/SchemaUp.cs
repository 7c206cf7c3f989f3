/*
 * Runs one of two embedded SQL scripts against PostgreSQL after substituting the schema name. The
 * script is read once, and then each attempt opens a new connection and executes it as a single
 * command, retrying failures a limited number of times.
 */
using Npgsql;
using Serilog;
using Seq.Metastore.Postgres.Util;
using System;

namespace Seq.Metastore.Postgres.Schema;

public class SchemaUp
{
    public static void ApplyClusterDataSchema(string connectionString, string schema = null)
    {
        Apply(connectionString, "Resources.ClusterDataSchema.sql", schema);
    }

    public static void ApplyDocumentStoreSchema(string connectionString, string schema = null)
    {
        Apply(connectionString, "Resources.InitialSchema.sql", schema);
    }

    static void Apply(string connectionString, string embedName, string schema = null)
    {
        if (connectionString == null) throw new ArgumentNullException(nameof(connectionString));

        var sql = ManifestResources.LoadText(embedName);
        var logger = Log.ForContext<SchemaUp>();
        var retryCount = 0;

        while (true)
        {
            try
            {
                using (var con = new NpgsqlConnection(connectionString))
                {
                    con.Open();

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = SchemaTemplate.SetSchema(sql, schema);
                        cmd.ExecuteNonQuery();
                    }
                }

                break;
            }
            catch (Exception e)
            {
                // Any exception counts, including errors raised by the SQL itself. The first and
                // second failures are logged as warnings and retried; the third is logged as an
                // error and rethrown, so at most three attempts run.
                retryCount++;
                if (retryCount >= 3)
                {
                    logger.Error(e, "Failed to connect to PostgreSQL");
                    throw;
                }

                logger.Warning(e, "PostgreSQL connection failed; retrying");

                // Waits a random 10 to 2999 milliseconds before the next attempt.
                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(Random.Shared.Next(10, 3000)));
            }
        }
    }
}
