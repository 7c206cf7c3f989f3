/*
 * Installs the schema scripts embedded in the assembly. Each script is loaded as text, its
 * $schema$ placeholder is replaced with a checked schema name, and it runs as a single command on
 * a new connection. Failures are retried up to three attempts in total, with a random pause
 * between them, before the last exception is rethrown.
 */
using Microsoft.Data.SqlClient;
using Seq.Metastore.MSSql.Util;
using Serilog;

namespace Seq.Metastore.MSSql.Schema;

static class SchemaTemplate
{
    /// <summary>
    /// A blank name becomes dbo. Only letters, digits and underscores pass, because the name is
    /// pasted straight into the SQL text: "my_schema" is accepted and "my-schema" throws.
    /// </summary>
    public static string SetSchema(string sql, string? schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
            schema = "dbo";
        if (schema.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            throw new ArgumentException("The schema name can only include letters, digits, or the underscore character.", nameof(schema));
        ArgumentNullException.ThrowIfNull(sql);
        return sql.Replace("$schema$", schema);
    }
}

public static class SchemaUp
{
    public static void ApplyClusterDataSchema(string connectionString, string? schema = null, string? msiResource = null, string? msiTenantId = null)
    {
        Apply(connectionString, "Resources.ClusterDataSchema.sql", schema, msiResource, msiTenantId);
    }

    public static void ApplyDocumentStoreSchema(string connectionString, string? schema = null, string? msiResource = null, string? msiTenantId = null)
    {
        Apply(connectionString, "Resources.InitialSchema.sql", schema, msiResource, msiTenantId);
    }

    static void Apply(string connectionString, string embedName, string? schema = null, string? msiResource = null, string? msiTenantId = null)
    {
        ArgumentNullException.ThrowIfNull(connectionString);
        var logger = Log.ForContext(typeof(SchemaUp));
        var sql = ManifestResources.LoadText(embedName);
        // Counts failed attempts. The first two failures log a warning and wait 10 to 2999 ms. The
        // third logs an error and rethrows the original exception.
        var attempts = 0;
        while (true)
        {
            try
            {
                // Each attempt builds and opens its own connection, so a failed one is never
                // reused.
                using var connection = ConnectionBuilder.Build(connectionString, msiResource, msiTenantId);
                connection.Open();
                using var command = connection.CreateCommand();
                // The schema check runs inside the retry loop, so an invalid name is also tried
                // three times before the ArgumentException escapes.
                command.CommandText = SchemaTemplate.SetSchema(sql, schema);
                command.ExecuteNonQuery();
                break;
            }
            catch (Exception ex)
            {
                attempts++;
                if (attempts >= 3)
                {
                    logger.Error(ex, "Failed to connect to SQL Server metastore");
                    throw;
                }
                logger.Warning(ex, "SQL Server metastore connection failed; retrying");
                Thread.Sleep(TimeSpan.FromMilliseconds(Random.Shared.Next(10, 3000)));
            }
        }
    }
}
