/*
 * Status provider named "Storage optimization", which StorageOptimizer sets on failure and resets
 * on success.
 */
using Seq.Diagnostics.Status;

namespace Seq.Features.Retention;

class StorageOptimizationStatus : SystemStatusMessageProvider
{
    public override string Name => "Storage optimization";
}
