/*
 * Exposes the cluster's nodes over HTTP: a listing, a single-node lookup, a drain request for the
 * leader and a public health probe. Each node row merges two sources, the storage info reported by
 * the local node and the membership records, so a node still appears when only one side knows it.
 * Entity ids are "clusternode-" plus the GUID in N format; ParseEntityId reverses GetEntityId.
 * Draining is accepted only when the id parses to this node's own id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Cluster;
using Seq.Cluster;
using Seq.Cluster.Membership;
using Seq.Cluster.Notifications;
using Seq.Data.Security;
using Seq.Features.Audit;
using Seq.Metastore.Cluster;
using Seq.Web.Security;
using LinkCollection = Seq.Api.Model.LinkCollection;

namespace Seq.Web.Api;

[Route("")]
class ClusterController : ResourceController
{
    readonly ISeqNode _selfNode;
    readonly IMembershipLookup _membership;
    readonly Serilog.ILogger _log = Serilog.Log.ForContext<ClusterController>();

    public ClusterController(ISeqNode seqNode, IMembershipLookup membership) : base("cluster")
    {
        _selfNode = seqNode ?? throw new ArgumentNullException(nameof(seqNode));
        _membership = membership ?? throw new ArgumentNullException(nameof(membership));
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var rg = base.DescribeResourceGroup();
        // The template link is dropped and a Health link is added that points at the
        // health/cluster route below.
        rg.Links.Remove("Template");
        rg.Links.Add("Health", new Link("health/cluster"));
        return rg;
    }

    [HttpGet, Route("api/cluster/resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpGet, Route("api/cluster"), Demand(Permission.System)]
    public IActionResult GetMany()
    {
        return Json(AllNodes());
    }

    [HttpGet, Route("api/cluster/{id}"), Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return BadRequest("An id must be specified.");
        // The node list is rebuilt on every call, so the lookup reflects the current membership
        // and storage state.
        var foundNode = AllNodes().SingleOrDefault(a => a.Id == id);
        if (foundNode != null)
            return Json(foundNode);
        return NotFound();
    }

    [HttpPost, Route("api/cluster/{id}/drain"), Demand(Permission.System)]
    public IActionResult TakeOffline(string id, [FromServices] IAuditLog auditLog)
    {
        // ParseEntityId rejects ids without the prefix with a bad request. The drain is applied to
        // _selfNode, so only the node serving the request can be taken offline.
        if (ParseEntityId(id) != _selfNode.NodeId)
            throw new BadRequestException("The specified node is not the cluster leader.",
                HttpStatusCode.BadRequest);

        _log.Information("Received request to take the current leader node offline");
        AuditOperation.Record(auditLog, CurrentPrincipal,
            "Availability", "TakeOffline",
            "Requesting to take the current cluster leader node offline");
        // The audit entry is written before the request is made, and the response is 202 Accepted
        // as soon as the request has been handed to the node.
        _selfNode.RequestTakeOffline();
        return this.Accepted();
    }

    [HttpGet, Route("health/cluster"), Demand(Permission.Public)]
    public IResult Health([FromServices] ClusterHealth clusterHealth)
    {
        // Results.Text gives a 200 status in both cases, so a degraded cluster is reported only by
        // the JSON body.
        return Results.Text(clusterHealth.IsHealthy
                ? "{\"status\":\"healthy\",\"description\":\"The Seq cluster is healthy.\"}"
                : "{\"status\":\"degraded\",\"description\":\"Data age is outside the target range.\"}",
            "application/json");
    }

    List<ClusterNodeEntity> AllNodes()
    {
        return CollectNodes()
            .Select(pair =>
            {
                var (storageNode, memberNode) = pair;
                // When there is no storage node, CollectNodes always supplies a membership record,
                // so the null-forgiving access holds.
                var id = storageNode != null ? GetEntityId(storageNode) : GetEntityId(memberNode!.Value);

                // Values that the missing source would supply become "unknown", false or null.
                // IsConnected is true only when storage info is present.
                var node = new ClusterNodeEntity
                {
                    Id = id,
                    Name = memberNode?.Name ?? "unknown",
                    ClusterListenUri = memberNode?.ClusterListenUri ?? "unknown",
                    InternalListenUri = memberNode?.InternalListenUri ?? "unknown",
                    IsUpToDate = storageNode?.StorageNodeInfo.IsUpToDate ?? false,
                    DataAgeMilliseconds = storageNode?.StorageNodeInfo.DataAge?.TotalMilliseconds,
                    MillisecondsSinceActiveSync = storageNode?.StorageNodeInfo.TimeSinceActiveSyncStarted?.TotalMilliseconds,
                    TotalActiveOps = storageNode?.StorageNodeInfo.TotalActiveOps,
                    RemainingActiveOps = storageNode?.StorageNodeInfo.RemainingActiveOps,
                    MillisecondsSinceLastHeartbeat = memberNode != null ? memberNode.Value.SinceLastHeartbeat.TotalMilliseconds : null,
                    IsConnected = storageNode != null,
                    Links = new LinkCollection
                    {
                        ["Self"] = Qualify("/{id}", new { id })
                    }
                };

                // The leader is the entry whose storage id equals the local node id, and only that
                // entry gets a Drain link.
                if (storageNode?.StorageNodeInfo.Id == _selfNode.NodeId)
                {
                    node.IsLeading = true;
                    node.Links["Drain"] = Qualify("/{id}/drain", new { id = node.Id });
                }

                return node;
            })
            .ToList();
    }

    IEnumerable<(SeqNodeInfo?, ClusterMember?)> CollectNodes()
    {
        // The node info is materialized once because it is iterated here and scanned again in the
        // filter below.
        var flareNodes = _selfNode.GetNodeInfo().ToArray();
        foreach (var flareNode in flareNodes)
            if (_membership.TryLookupNode(flareNode.StorageNodeInfo.Id, out var memberNode))
                yield return (flareNode, memberNode);
            else
                yield return (flareNode, null);

        // These are members with no matching storage entry. Ids whose lookup fails are dropped.
        var remainingMembers = _membership.GetMemberIds()
            .Where(id => flareNodes.All(fn => fn.StorageNodeInfo.Id != id))
            .SelectMany(id => _membership.TryLookupNode(id, out var memberNode) ? [memberNode.Value] : Array.Empty<ClusterMember>())
            .ToArray();

        // Members that share a name collapse into one row that keeps the freshest heartbeat. For
        // example, entries for "seq-a" heard from 3 s and 40 s ago yield only the 3 s entry.
        foreach (var memberGroup in remainingMembers.GroupBy(node => node.Name))
            yield return (null, memberGroup.Aggregate(memberGroup.First(),
                (t, n) => n.SinceLastHeartbeat < t.SinceLastHeartbeat ? n : t));
    }

    static string GetEntityId(SeqNodeInfo node)
    {
        // ":n" formats the GUID as 32 hex digits without hyphens.
        return $"clusternode-{node.StorageNodeInfo.Id:n}";
    }

    static string GetEntityId(ClusterMember node)
    {
        return $"clusternode-{node.Id:n}";
    }

    static Guid ParseEntityId(string entityId)
    {
        if (!entityId.StartsWith("clusternode-"))
            throw new BadRequestException("The entity id format is invalid.", HttpStatusCode.BadRequest);
        var idText = entityId["clusternode-".Length..];
        // The "N" format matches GetEntityId, so a round trip returns the same GUID. Text that is
        // not an N-format GUID makes ParseExact throw a FormatException.
        return Guid.ParseExact(idText, "N");
    }
}
