/*
 * Optional limits. StorageEngine fills each null with a fallback, such as a 600000 ms metrics
 * window or 100 ms leader idle sleep.
 */
namespace Seq.Engine.Storage;

public readonly record struct StorageEngineLimitsConfiguration(
    ulong? WorkingSetLimit,
    bool ReduceQueryWorkerPriority,
    ulong? LeaderWorkerIdleSleepMilliseconds,
    uint? QueryThreadPoolSize,
    uint? QueryThreadWorkingSetLimitBytes,
    uint? ConcurrentQueryLimit,
    ulong? MetricsIngestionWindowMilliseconds);
