/*
 * Engine limits carried in StorageNodeLimits and passed on to StorageEngine.
 */
namespace Seq.Engine.Storage;

public readonly record struct StorageEngineLimits(
    ulong? WorkingSetLimit,
    bool ReduceQueryWorkerPriority,
    uint? MaxWorkerThreadsPerTask
);
