/*
 * Pairs an index's key with its size in bytes.
 */
using Flare;

namespace Seq.Engine.Indexes;

public readonly struct IndexStatistics
{
	public Key IndexId { get; init; }
	public ulong SizeBytes { get; init; }
}
