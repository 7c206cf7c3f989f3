/*
 * Implements ClusterStateStore on SQL Server through one SqlConnection that all operations share,
 * using the statement texts from ClusterStateStoreCommandText. The constructor opens the
 * connection and then applies the cluster schema. After that, each operation builds a command
 * through CreateCommand, binds its parameters, runs it and disposes it. Membership writes and
 * member reads both use the inherited MembershipDuration, which keeps heartbeat expiry and the
 * reported Silence consistent.
 */
using Microsoft.Data.SqlClient;
using Seq.Metastore.Cluster;
using Seq.Metastore.MSSql.Schema;
using Serilog;

namespace Seq.Metastore.MSSql;

public class MSSqlClusterStateStore : ClusterStateStore
{
    private readonly ClusterStateStoreCommandText _commands;
    private readonly SqlConnection _connection;

    public MSSqlClusterStateStore(string connectionString, string schema, string msiResource, string msiTenantId)
    {
        _commands = new ClusterStateStoreCommandText(schema);

        Log.Debug("Opening SQL Server cluster data store");
        _connection = ConnectionBuilder.Build(connectionString, msiResource, msiTenantId);
        _connection.Open();

        // Uses the connection string, not the opened connection, with a token of its own from
        // ConnectionBuilder.
        SchemaUp.ApplyClusterDataSchema(connectionString, schema, msiResource, msiTenantId);
    }


    /// <summary>
    /// This is the heartbeat. MembershipDuration sets how long the row stays live without another
    /// call.
    /// </summary>
    public override async Task UpdateMembership(Guid nodeId, long clusterGeneration, string name, string clusterListenUri, string internalListenUri)
    {
        var nodeCommand = CreateCommand(_commands.UpdateMembership);
        try
        {
            nodeCommand.Parameters.AddWithValue("nodeId", nodeId);
            nodeCommand.Parameters.AddWithValue("clusterGeneration", clusterGeneration);
            nodeCommand.Parameters.AddWithValue("membershipDurationMs", MembershipDuration.TotalMilliseconds);
            nodeCommand.Parameters.AddWithValue("name", name);
            nodeCommand.Parameters.AddWithValue("clusterListenUri", clusterListenUri);
            nodeCommand.Parameters.AddWithValue("internalApiUri", internalListenUri);

            await nodeCommand.ExecuteNonQueryAsync();
        }
        finally
        {
            if (nodeCommand != null)
                await nodeCommand.DisposeAsync();
        }
    }

    /// <summary>
    /// Tries to renew or take the lease. It returns this node's id when that write happens;
    /// otherwise it returns whatever NodeId the Leader row holds, which may be another node's or
    /// null.
    /// </summary>
    public override async Task<Guid?> UpdateLeader(Guid nodeId, TimeSpan leaseDuration, long clusterGeneration, TimeSpan followerBackoff)
    {
        var command = CreateCommand(_commands.UpdateLeader);
        try
        {
            command.Parameters.AddWithValue("nodeId", nodeId);
            command.Parameters.AddWithValue("leaseDurationMs", leaseDuration.TotalMilliseconds);
            command.Parameters.AddWithValue("clusterGeneration", clusterGeneration);
            command.Parameters.AddWithValue("followerBackoffMs", followerBackoff.TotalMilliseconds);

            // This yields null when OUTPUT produced no row, meaning the lease was not written, so
            // control falls through to reading the current leader.
            var row = (Guid?)await command.ExecuteScalarAsync();
            if (row != null)
                return row;
        }
        finally
        {
            if (command != null)
                await command.DisposeAsync();
        }

        var getCommand = CreateCommand(_commands.GetLeader);
        try
        {
            var leader = (Guid?)await getCommand.ExecuteScalarAsync();
            return leader;
        }
        finally
        {
            if (getCommand != null)
                await getCommand.DisposeAsync();
        }
    }

    /// <summary>
    /// Removes every node row whose Expiry has already passed.
    /// </summary>
    public override async Task CleanMembership()
    {
        var cleanCommand = CreateCommand(_commands.CleanMembership);
        try
        {
            await cleanCommand.ExecuteNonQueryAsync();
        }
        finally
        {
            if (cleanCommand != null)
                await cleanCommand.DisposeAsync();
        }
    }

    public override async Task TruncateLease(Guid nodeId)
    {
        var truncateLeaseCommand = CreateCommand(_commands.TruncateLease);
        try
        {
            truncateLeaseCommand.Parameters.AddWithValue("nodeId", nodeId);

            await truncateLeaseCommand.ExecuteNonQueryAsync();
        }
        finally
        {
            if (truncateLeaseCommand != null)
                await truncateLeaseCommand.DisposeAsync();
        }
    }

    public override async Task<IReadOnlyCollection<ClusterMember>> FetchMembers()
    {
        var result = new List<ClusterMember>();
        var queryNodes = CreateCommand(_commands.FetchMembers);
        try
        {
            // This must match the duration UpdateMembership used, because the query subtracts it
            // from Expiry to find the last heartbeat.
            queryNodes.Parameters.AddWithValue("membershipDurationMs", MembershipDuration.TotalMilliseconds);
            var reader = await queryNodes.ExecuteReaderAsync();
            try
            {
                // The column order follows the SELECT. A null ClusterGeneration maps to a null
                // long, and Silence arrives as an int of milliseconds.
                while (await reader.ReadAsync())
                    result.Add(new ClusterMember(
                        reader.GetGuid(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        TimeSpan.FromMilliseconds (reader.GetInt32(5))
                        ));
                return result;
            }
            finally
            {
                if (reader != null)
                    await reader.DisposeAsync();
            }
        }
        finally
        {
            if (queryNodes != null)
                await queryNodes.DisposeAsync();
        }
    }

    /// <summary>
    /// Reopens the shared connection if it is not open, and gives each command a 5 second timeout.
    /// </summary>
    SqlCommand CreateCommand(string commandText)
    {
        if (_connection.State != System.Data.ConnectionState.Open)
            _connection.Open();
        var command = _connection.CreateCommand();
        command.CommandText = commandText;
        command.CommandTimeout = 5;
        return command;
    }

    /// <summary>
    /// Only the connection is released here; commands are disposed by the methods that create them.
    /// </summary>
    public override void Dispose()
    {
        _connection.Dispose();
    }
}
