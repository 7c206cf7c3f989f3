namespace Seq.Engine.Cluster;

public class StorageNodeInfo
{
	public Guid Id { get; }
	public StorageNodeType Type { get; }
	public bool IsUpToDate { get; }
	/// <summary>
	/// Zero for the leader; null for a follower whose sync age is unknown.
	/// </summary>
	public TimeSpan? DataAge { get; }
	public TimeSpan? TimeSinceActiveSyncStarted { get; }
	/// <summary>
	/// Null when no active sync is reported for the node.
	/// </summary>
	public int? TotalActiveOps { get; }
	public int? RemainingActiveOps { get; }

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
}
