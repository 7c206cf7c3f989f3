/*
 * Builds the SQL Server statements for cluster coordination once, each passed through
 * SchemaTemplate.SetSchema with the given schema so that $schema$ names that schema's Node and
 * Leader tables. Node keeps a row per member that stays live through repeated membership upserts
 * and is pruned by the cleanup statement. Leader keeps the lease row that nodes compete for. The
 * texts use named parameters that the caller must bind.
 */
using Seq.Metastore.MSSql.Schema;

namespace Seq.Metastore.MSSql;

public class ClusterStateStoreCommandText
{
    public ClusterStateStoreCommandText(string schema)
    {
        // This upserts this node's row. Each call pushes Expiry to now plus @membershipDurationMs,
        // so a node that stops calling drops out once that span has passed.
        UpdateMembership = SchemaTemplate.SetSchema(
            """
            IF EXISTS (select 1 from $schema$.Node where NodeId = @nodeId)
                 UPDATE $schema$.Node
                 SET 
                  Expiry = DATEADD(ms, @membershipDurationMs, sysutcdatetime()), 
                  ClusterGeneration = @clusterGeneration,
                  Name = @name,
                  ClusterListenUri = @clusterListenUri,
                  InternalApiUri = @internalApiUri
                 WHERE NodeId = @nodeId
            ELSE
                 INSERT INTO $schema$.Node (NodeId, Expiry, ClusterGeneration, Name, ClusterListenUri, InternalApiUri)
                 VALUES (
                      @nodeId, 
                      DATEADD(ms, @membershipDurationMs, sysutcdatetime()), 
                      @clusterGeneration,
                      @name,
                      @clusterListenUri,
                      @internalApiUri
                  )
            """, schema);

        // This renews the lease when this node already holds it. Otherwise it takes the lease over
        // once it has been expired for longer than @followerBackoffMs times the number of live
        // nodes whose ClusterGeneration is higher than the caller's. For example, with a 500 ms
        // backoff and two such nodes, the lease must have expired more than 1000 ms ago. OUTPUT
        // returns the NodeId only when a row was written, so an empty result means the lease was
        // not won.
        UpdateLeader = SchemaTemplate.SetSchema(
            """
            IF EXISTS (select 1 from $schema$.Leader)
                UPDATE $schema$.Leader
                SET
                    NodeId = @nodeId,
                    Expiry = DATEADD(ms, @leaseDurationMs, sysutcdatetime()),
                    ClusterGeneration = @clusterGeneration
                OUTPUT INSERTED.NodeId
                WHERE
                    NodeId = @nodeId
                   OR
                    Expiry < 
                    DATEADD(
                            ms,
                            -1 * (
                               SELECT count(*) * @followerBackoffMs 
                               FROM $schema$.Node
                               WHERE Expiry > sysutcdatetime()
                               AND ClusterGeneration > @clusterGeneration
                            ),
                            sysutcdatetime()
                    )
            ELSE
                INSERT INTO $schema$.Leader (one, NodeId, Expiry, ClusterGeneration)
                OUTPUT INSERTED.NodeId
                VALUES (1, @nodeId, DATEADD(ms, @leaseDurationMs, sysutcdatetime()), @clusterGeneration)
            """, schema);

        GetLeader = SchemaTemplate.SetSchema(
            """
            SELECT TOP 1 NodeId from $schema$.Leader
            WHERE One = 1;
            """,
            schema);

        CleanMembership = SchemaTemplate.SetSchema(
            """
            DELETE FROM $schema$.Node
            WHERE Expiry < sysutcdatetime()
            """, schema);

        // This ends this node's lease early by setting Expiry to now, but only while it holds an
        // unexpired lease, so another node can claim it sooner.
        TruncateLease = SchemaTemplate.SetSchema(
            """
            UPDATE $schema$.Leader
            SET 
                Expiry = sysutcdatetime()
            WHERE 
                NodeId = @nodeId AND Expiry > sysutcdatetime()
            """, schema);

        // Silence is the time since the last heartbeat, because the upsert sets Expiry to the
        // heartbeat time plus the membership duration. Rows with an empty ClusterListenUri are
        // left out.
        FetchMembers = SchemaTemplate.SetSchema(
            """
                  SELECT NodeId, ClusterListenUri, InternalApiUri, Name, ClusterGeneration, 
                            DATEDIFF(ms, -- safe from int32 overflow because the WHERE clause prevents `Silence` being more than @membershipDurationMs
                               DATEADD(ms, -1 * @membershipDurationMs, Expiry), -- last heartbeat instant
                               sysutcdatetime()) as Silence -- now - last heartbeat timestamp
                  FROM $schema$.Node
                  WHERE 
                    Expiry > sysutcdatetime()
                    AND ClusterListenUri <> ''
            """, schema);
    }

    public string UpdateMembership { get; }
    public string UpdateLeader { get; }
    public string GetLeader { get; }
    public string CleanMembership { get; }
    public string TruncateLease { get; }
    public string FetchMembers { get; }
}
