/*
 * Named status-message slot where storage optimization reports failures and clears them.
 */
using Seq.Diagnostics.Status;

namespace Seq.Server.Features.Retention;

class StorageOptimizationStatus : SystemStatusMessageProvider
{
    public override string Name => "Storage optimization";
}
