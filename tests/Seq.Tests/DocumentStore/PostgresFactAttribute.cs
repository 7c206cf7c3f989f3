using Npgsql;
using Xunit;

namespace Seq.Tests.DocumentStore;

/// <summary>
/// A test against the PostgreSQL server named by SEQ_TEST_POSTGRES; skipped when it is not set.
/// </summary>
sealed class PostgresFactAttribute : FactAttribute
{
    public PostgresFactAttribute()
    {
        if (ConnectionString == null)
            Skip = "SEQ_TEST_POSTGRES is not set.";
    }

    public static string? ConnectionString => Environment.GetEnvironmentVariable("SEQ_TEST_POSTGRES");
}

/// <summary>
/// A schema of its own for each test, dropped afterwards.
/// </summary>
sealed class TemporarySchema : IDisposable
{
    public string Name { get; } = "test_" + Guid.NewGuid().ToString("n");

    public void Dispose()
    {
        using var connection = new NpgsqlConnection(PostgresFactAttribute.ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand($"drop schema if exists {Name} cascade", connection);
        command.ExecuteNonQuery();
    }
}
