/*
 * Keeps cluster membership and leader election state in PostgreSQL over one long-lived connection,
 * which is opened at construction. Each method builds a command from the prepared texts, binds its
 * values positionally in $1, $2 order, and runs it with a five-second timeout. Nodes refresh their
 * row with UpdateMembership and contend for leadership with UpdateLeader. CleanMembership deletes
 * lapsed rows, and TruncateLease sets the caller's unexpired lease to end now.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Npgsql;
using Seq.Metastore.Cluster;
using Serilog;
using PostgresSchema = Seq.Metastore.Postgres.Schema.SchemaUp;

namespace Seq.Metastore.Postgres
{
    public class PostgresClusterStateStore : ClusterStateStore
    {
        readonly ClusterStateStoreCommandText _commands;
        readonly NpgsqlConnection _connection;

        public PostgresClusterStateStore(string connectionString, string schema)
        {
            _commands = new ClusterStateStoreCommandText(schema);

            Log.Debug("Opening PostgreSQL cluster data store");
            _connection = new NpgsqlConnection(connectionString);
            _connection.Open();

            // The schema is applied using the connection string, separately from the connection
            // just opened.
            PostgresSchema.ApplyClusterDataSchema(connectionString, schema);
        }

        public override async Task UpdateMembership(Guid nodeId, Int64 clusterGeneration, string name, string clusterListenUri, string internalListenUri)
        {
            await using var nodeCommand = CreateCommand(_commands.UpdateMembership);
            nodeCommand.Parameters.AddWithValue(nodeId);
            nodeCommand.Parameters.AddWithValue(clusterGeneration);
            // Binds to $3, the interval added to now() for the row's expiry; moving it out of
            // position would shift every later placeholder.
            nodeCommand.Parameters.AddWithValue(MembershipDuration);
            nodeCommand.Parameters.AddWithValue(name);
            nodeCommand.Parameters.AddWithValue(clusterListenUri);
            nodeCommand.Parameters.AddWithValue(internalListenUri);
            await nodeCommand.ExecuteNonQueryAsync();
        }

        public override async Task<Guid?> UpdateLeader(Guid nodeId, TimeSpan leaseDuration, Int64 clusterGeneration, TimeSpan followerBackoff)
        {
            {
                await using var leaderCommand = CreateCommand(_commands.UpdateLeader);
                leaderCommand.Parameters.AddWithValue(nodeId);
                leaderCommand.Parameters.AddWithValue(clusterGeneration);
                leaderCommand.Parameters.AddWithValue(leaseDuration);
                leaderCommand.Parameters.AddWithValue(followerBackoff);
                // A row comes back only when this node wins or renews the lease, and it carries
                // this node's own id.
                if (await leaderCommand.ExecuteScalarAsync() is Guid updatedLeader) return updatedLeader;
            }

            // Otherwise reports the current holder, or null when no unexpired lease exists, for
            // example after TruncateLease has set expiry to now.
            await using var getCommand = CreateCommand(_commands.GetLeader);
            if (await getCommand.ExecuteScalarAsync() is Guid leaderNodeId) return leaderNodeId;

            return null;
        }

        public override async Task CleanMembership()
        {
            await using var cleanCommand = CreateCommand(_commands.CleanMembership);
            await cleanCommand.ExecuteNonQueryAsync();
        }

        public override async Task TruncateLease(Guid nodeId)
        {
            await using var truncateLeaseCommand = CreateCommand(_commands.TruncateLease);
            truncateLeaseCommand.Parameters.AddWithValue(nodeId);
            await truncateLeaseCommand.ExecuteNonQueryAsync();
        }

        public override async Task<IReadOnlyCollection<ClusterMember>> FetchMembers()
        {
            var result = new List<ClusterMember>();
            await using var queryNodes = CreateCommand(_commands.FetchMembers);
            // This must equal the duration UpdateMembership adds to now(), or the silence column
            // is off by the difference.
            queryNodes.Parameters.AddWithValue(MembershipDuration);
            await using var reader = await queryNodes.ExecuteReaderAsync();

            // The generation column can be null and is mapped to a null long; the silence interval
            // is read as a TimeSpan.
            while (await reader.ReadAsync()) result.Add(new ClusterMember(
                reader.GetGuid(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4), reader.GetTimeSpan(5)));

            return result;
        }

        NpgsqlCommand CreateCommand(string commandText)
        {
            // Reopens the shared connection before each command whenever it is not open;
            // CommandTimeout is given in seconds.
            if (_connection.State != ConnectionState.Open)
                _connection.Open();

            return new NpgsqlCommand(commandText, _connection){CommandTimeout = 5};
        }

        public override void Dispose()
        {
            // The store owns its connection and closes it here.
            _connection.Dispose();
        }
    }
}
