/*
 * Wraps a StorageEngine for one node, opened either standalone or as a cluster member depending on
 * the configured node type, and exposes it as an event store plus a set of cluster operations. The
 * constructor opens the engine, reads the node's own instance id from sys_self, and then builds
 * the EventStore over the same engine. Cluster actions such as following, promotion, and
 * membership upserts and deletes are sent to the engine as native query or procedure text. Ids and
 * strings are turned into literals by SeqExpressionNativeQueryFormatter. Dispose closes the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare;
using Serilog;
using Seq.Engine.Broadcast;
using Seq.Engine.Certificates;
using Seq.Engine.Events;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Queries.Native;
using Seq.Engine.Storage;
using Seq.Engine.Structured;

namespace Seq.Engine.Cluster;

public sealed class NativeStorage : ISynchronizeClusterMembers, IDisposable
{
	readonly EventStore _eventStore;
	readonly StorageEngine _storageEngine;
	readonly StorageNodeConfiguration _storageNodeConfiguration;
	readonly StorageNodeType _storageNodeType;
	readonly ILogger _log = Log.ForContext<NativeStorage>();

	public NativeStorage(
		string streamPath,
		StorageNodeConfiguration configuration,
		byte[] authenticationKey,
		BroadcastChannel broadcast,
		IFilesystemCertificateStore certificateStore,
		StorageEngineDiagnosticsConfiguration diagnosticsConfiguration = new StorageEngineDiagnosticsConfiguration(),
		StorageEngineLimitsConfiguration limitsConfiguration = new StorageEngineLimitsConfiguration())
	{
		_storageNodeConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
		_storageNodeType = _storageNodeConfiguration.Type;
		
		_log.Information("Opening event store at {StreamPath}", streamPath);
		

		switch (_storageNodeType)
		{
			case StorageNodeType.Standalone:
				_storageEngine = new StorageEngine(streamPath, diagnosticsConfiguration, limitsConfiguration);
				break;
			default:
				CertificateBundle? certificateBundle = null;
				// Clustered nodes need ClusterListenUri, because the Uri constructor throws on
				// null or malformed text. A certificate bundle is looked up only for the wss
				// scheme; for any other scheme the engine gets a null bundle.
				var listenUri = new Uri(_storageNodeConfiguration.ClusterListenUri!);
				if (listenUri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
				{
					certificateStore.TryGetCertificateBundleByEndpoint(listenUri, out certificateBundle);
				}
				_storageEngine = new StorageEngine(streamPath, _storageNodeConfiguration.ClusterListenUri!, certificateBundle, authenticationKey, diagnosticsConfiguration, limitsConfiguration);
				break;
		}

		// Runs only after the engine is opened; Single throws unless sys_self yields exactly one
		// row, and that row's first column becomes NodeId.
		var self = _storageEngine.Query("select instance_id from sys_self").Single();
		NodeId = self.ColumnValues[0].AsKey().AsGuid();
		
		_eventStore = new EventStore(_storageEngine, broadcast);
	}

	public IEventStore EventStore => _eventStore;

	public Guid NodeId { get; }
	
	/// <summary>
	/// Refuses to promote a node without a listen URI before touching the engine.
	/// </summary>
	public void Promote()
	{
		if (_storageNodeConfiguration.ClusterListenUri == null)
		{
			throw new InvalidOperationException(
				"The node cannot be promoted because no `ListenUri` has been specified in cluster configuration.");
		}
		_log.Information("Opening cluster listen URI {ListenUri}", _storageNodeConfiguration.ClusterListenUri);
		_storageEngine.Promote();
		_log.Information("Leading cluster");
	}

	public void EnableWrites()
	{
		_storageEngine.EnableWrites();
		_log.Information("Ingestion enabled");
	}

	public void DisableWrites(in CancellationToken cancellationToken)
	{
		_storageEngine.DisableWrites(in cancellationToken);
	}

	/// <summary>
	/// Counts the followers the leader reports as up to date and compares that count with the
	/// minimum; e.g. 2 such followers meet a minimum of 2 but not 3, and a minimum of 0 is always
	/// met.
	/// </summary>
	public bool AreFollowersUpToDate(uint minimumUpToDateFollowers)
	{
		var queryResult = _storageEngine.Query("select count(*) from sys_leader_state where role = 'follower' and is_up_to_date", new object[1]).Single();
		// The query result is actually backed by a long, but is represented straight away as an arbitrary precision Decimal.
		// Explicitly cast it to a non-nullable Decimal to ensure we catch nulls, and then unbox.
		return (long) (decimal) queryResult.ColumnValues[0] >= minimumUpToDateFollowers;
	}

	public void Follow(Guid leaderNodeId)
	{
		// The leader id is rendered as a key literal inside exec sp_follow(...); StopFollowing and
		// StopLeading send the same procedure with null instead.
		_storageEngine.ExecuteNonQuery($"exec sp_follow({SeqExpressionNativeQueryFormatter.FormatConstantValue(new Key(leaderNodeId))})");
	}

	public void StopFollowing()
	{
		_storageEngine.ExecuteNonQuery("exec sp_follow(null)");
	}

	public void StopLeading()
	{
		_storageEngine.ExecuteNonQuery("exec sp_follow(null)");
	}

	public long SnapshotClusterGeneration()
	{
		var queryResult = _storageEngine.Query("exec sp_cluster_generation()", new object[1]).Single();
		// The query result is actually backed by a long, but is represented straight away as an arbitrary precision Decimal.
		// Explicitly cast it to a non-nullable Decimal to ensure we catch nulls, and then unbox.
		return (long) (decimal) queryResult.ColumnValues[0];
	}
	
	/// <summary>
	/// This is an iterator, so nothing runs until the result is enumerated, not even the query, and
	/// each row is converted as it is yielded.
	/// </summary>
	public IEnumerable<StorageNodeInfo> GetStorageNodes()
	{
		var selectBuilder = new NativeQuerySelectBuilder();
		selectBuilder.Columns.Add("instance_id");
		selectBuilder.Columns.Add("role");
		selectBuilder.Columns.Add("is_up_to_date");
		selectBuilder.Columns.Add("time_since_completed_sync_started_millis");
		selectBuilder.Columns.Add("time_since_active_sync_started_millis");
		selectBuilder.Columns.Add("total_active_sync_ops");
		selectBuilder.Columns.Add("remaining_active_sync_ops");
		selectBuilder.From.Add("sys_leader_state");
		
		// The value buffer is sized to the number of selected columns, here seven.
		var rows = _storageEngine.Query(selectBuilder.ToString(), new object[selectBuilder.Columns.Count]);
        
		foreach (var queryRow in rows)
		{
			var id = queryRow.ColumnValues[0].AsKey().AsGuid();
			// The leader row is always reported up to date with zero data age. For a follower, a
			// null is_up_to_date counts as false, and a null millisecond value gives a null
			// TimeSpan; e.g. 1500 becomes 1.5 seconds.
			var isLeader = (string) queryRow.ColumnValues[1] == "leader";
			var isUpToDate = isLeader || (bool?) queryRow.ColumnValues[2] == true;
			var nodeTimeMillis = (Decimal?) queryRow.ColumnValues[3];
			TimeSpan? dataAge = isLeader ? TimeSpan.Zero : nodeTimeMillis != null ? TimeSpan.FromMilliseconds((double)nodeTimeMillis) : null;
			var activeSyncTimeMillis = (Decimal?) queryRow.ColumnValues[4];
			TimeSpan? timeSinceActiveSyncStarted = activeSyncTimeMillis != null ? TimeSpan.FromMilliseconds((double)activeSyncTimeMillis) : null;
			var totalActiveSyncOps = (int?) (Decimal?) queryRow.ColumnValues[5];
			var remainingActiveSyncOps = (int?) (Decimal?) queryRow.ColumnValues[6];
			
			// Every row is tagged with this node's own storage type rather than a value read from
			// the row.
			yield return new StorageNodeInfo(id, _storageNodeType, isUpToDate, dataAge, timeSinceActiveSyncStarted, totalActiveSyncOps, remainingActiveSyncOps);
		}
	}

	public void NodeUpsert(Guid nodeId, string clusterListenUri)
	{
		string nodeIdliteral = SeqExpressionNativeQueryFormatter.FormatConstantValue(new Key(nodeId));
		string listenLiteral = SeqExpressionNativeQueryFormatter.FormatConstantString(clusterListenUri);
		_storageEngine.ExecuteNonQuery($"exec sp_cluster_node_upsert({nodeIdliteral},{listenLiteral})");
	}

	public void NodeDelete(Guid nodeId)
	{
		var nodeIdLiteral = SeqExpressionNativeQueryFormatter.FormatConstantValue(new Key(nodeId));
		_storageEngine.ExecuteNonQuery($"exec sp_cluster_node_delete({nodeIdLiteral})");
	}

	public void Dispose()
	{
		_log.Information("Closing event store");
		_storageEngine.Dispose();
	}
}
