/*
 * Describes one storage node's type, up-to-date flag and sync progress, built either from a
 * leader-state row or from a fuller node state description.
 */
namespace Seq.Engine.Cluster;

public class StorageNodeInfo
{
	public Guid Id { get; }
	public StorageNodeType Type { get; }
	public bool IsUpToDate { get; }
	public TimeSpan? DataAge { get; }
	public TimeSpan? TimeSinceActiveSyncStarted { get; }
	public int? TotalActiveOps { get; }
	public int? RemainingActiveOps { get; }
	public string? StatusDescription { get; }
	public bool IsCurrentNode { get; }

	/// <summary>
	/// Leaves StatusDescription null and IsCurrentNode false.
	/// </summary>
	public StorageNodeInfo(
		Guid id,
		StorageNodeType type,
		bool isUpToDate,
		TimeSpan? dataAge,
		TimeSpan? timeSinceActiveSyncStarted,
		int? totalActiveOps,
		int? remainingActiveOps)
	{
		Id = id;
		Type = type;
		IsUpToDate = isUpToDate;
		DataAge = dataAge;
		TimeSinceActiveSyncStarted = timeSinceActiveSyncStarted;
		TotalActiveOps = totalActiveOps;
		RemainingActiveOps = remainingActiveOps;
	}

	/// <summary>
	/// Maps onto the first constructor. An id whose text is not a GUID becomes Guid.Empty, any
	/// state but Standalone becomes Clustered, and a null up-to-date flag becomes false.
	/// </summary>
	public StorageNodeInfo(
		StorageNodeId id,
		StorageNodeState state,
		string name,
		string? statusDescription,
		StorageGeneration? generation,
		bool? isUpToDate,
		TimeSpan? dataAge,
		TimeSpan? timeSinceActiveSyncStarted,
		int? totalActiveOps,
		int? remainingActiveOps,
		bool isCurrentNode)
		: this(Guid.TryParse(id.ToString(), out var guid) ? guid : Guid.Empty,
			state == StorageNodeState.Standalone ? StorageNodeType.Standalone : StorageNodeType.Clustered,
			isUpToDate ?? false, dataAge, timeSinceActiveSyncStarted, totalActiveOps, remainingActiveOps)
	{
		StatusDescription = statusDescription;
		IsCurrentNode = isCurrentNode;
	}
}
