/*
 * Builds the PostgreSQL command texts for cluster membership and leader election, each passed to
 * SetSchema with the schema name to fill its $schema$ marker. Parameters are positional, so
 * callers must add values in $1, $2, ... order.
 */
using Seq.Metastore.Postgres.Schema;

namespace Seq.Metastore.Postgres
{
    class ClusterStateStoreCommandText
    {
        public ClusterStateStoreCommandText(string schema)
        {
            // Upserts the node's row, moving its expiry to now plus $3 on every call, so a node
            // that stops calling lapses once that interval passes.
            UpdateMembership = SchemaTemplate.SetSchema(@"INSERT INTO $schema$.node (node_id, expiry, cluster_generation, name, cluster_listen_uri, internal_api_uri)
VALUES ($1, now() + $3, $2, $4, $5, $6)
ON CONFLICT (node_id)
DO UPDATE SET 
  expiry = now() + $3, 
  cluster_generation = $2,
  name = $4,
  cluster_listen_uri = $5,
  internal_api_uri = $6
WHERE $schema$.node.node_id = $1;", schema);

            // The single leader row (one = 1) is taken over only by its current holder, or once
            // its lease expired more than count × $4 ago, counting live nodes with a generation
            // above $2; e.g. $4 = 2s with three such nodes needs a six-second lapse. If the WHERE
            // fails, no row is returned.
            UpdateLeader = SchemaTemplate.SetSchema(@"INSERT INTO $schema$.leader
   (one, node_id, expiry, cluster_generation)
VALUES
    (1, $1, now() + $3, $2)
ON CONFLICT (one) DO UPDATE
SET
    node_id = $1, expiry = now() + $3, cluster_generation = $2
WHERE
    $schema$.leader.node_id = $1 OR
    $schema$.leader.expiry < now() - (
        SELECT count(*) * $4
        FROM $schema$.node
        WHERE $schema$.node.expiry > now() AND $schema$.node.cluster_generation > $2
    )
RETURNING node_id", schema);

            GetLeader = SchemaTemplate.SetSchema(@"SELECT node_id
FROM $schema$.leader
WHERE $schema$.leader.one = 1 AND $schema$.leader.expiry > now()
LIMIT 1", schema);

            CleanMembership = SchemaTemplate.SetSchema(@"DELETE FROM $schema$.node
WHERE expiry < now()", schema);

            TruncateLease = SchemaTemplate.SetSchema(@"UPDATE $schema$.leader
SET expiry = now()
WHERE node_id = $1 AND expiry > now()", schema);

            // silence is the time since the last update: with $1 = 30s and expiry 20s ahead, now −
            // (expiry − 30s) = 10s.
            FetchMembers = SchemaTemplate.SetSchema(@"SELECT node_id, cluster_listen_uri, internal_api_uri, name, cluster_generation, now() - (expiry - $1) as silence
FROM $schema$.node
WHERE expiry > now()", schema);
        }

        public string UpdateLeader { get; }
        public string GetLeader { get; }

        public string UpdateMembership { get; }
        public string CleanMembership { get; }
        public string TruncateLease { get; }
        public string FetchMembers { get; }
    }
}
