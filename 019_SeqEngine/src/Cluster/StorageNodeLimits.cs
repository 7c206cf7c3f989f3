namespace Seq.Engine.Cluster;

using Seq.Engine.Storage;

/// <summary>
/// Limitations that apply to the local storage node.
/// </summary>
public readonly record struct StorageNodeLimits
(
    uint? ConcurrentReaderLimit,
    StorageEngineLimits EngineLimits
);
