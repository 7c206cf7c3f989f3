/*
 * Holds the parsed terms of a license, set only at initialization. LicenseStatusTracker caches
 * one, and a null StorageLimitGigabytes makes its storage check for parsed licenses skip.
 */
using System;

namespace Seq.Features.Licensing;

class SeqLicense
{
    public string? Serial { get; init; }
    public string? SubscriptionId { get; init; }
    public string? LicensedTo { get; init; }
    public DateTime ValidFromUtc { get; init; }
    public DateTime? ValidToUtc { get; init; }
    public DateTime UpgradeUntilUtc { get; init; }
    public int? LicensedUsers { get; init; }
    public int? InstallLimit { get; init; }
    public int? Clusters { get; init; }
    public int? StorageLimitGigabytes { get; init; }
    public long? MetricSampleLimit { get; init; }
}
