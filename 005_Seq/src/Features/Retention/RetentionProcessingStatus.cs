/*
 * Status provider named "Retention processing", which RetentionProcessor sets after failures and
 * resets after success.
 */
using Seq.Diagnostics.Status;

namespace Seq.Features.Retention;

class RetentionProcessingStatus : SystemStatusMessageProvider
{
    public override string Name => "Retention processing";
}
