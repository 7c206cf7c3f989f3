/*
 * Answers license questions as functions of a possibly null license and the current UTC time. A
 * null license gets fixed allowances of one user and 50 GB of storage, while a present license
 * supplies its own values. A null storage or sample limit turns its checks off. Expiry and support
 * renewal share one ten-day warning window, and storage and samples share one ninety-percent
 * warning threshold.
 */
using System;

namespace Seq.Features.Licensing;

/// <summary>
/// The rules a license is held to. A null license is the free Individual license, used when no
/// license is applied.
/// </summary>
static class LicenseStatus
{
    const int IndividualLicensedUsers = 1;
    const int IndividualStorageLimitGigabytes = 50;
    /// <summary>
    /// Gigabytes are binary, so a 50 GB limit is 53,687,091,200 bytes.
    /// </summary>
    const long BytesPerGigabyte = 1024L * 1024 * 1024;
    /// <summary>
    /// At 0.9, a 50 GB limit warns above 45 GB, and a limit of 1,000,000 samples warns above
    /// 900,000.
    /// </summary>
    const double ApproachingLimitFraction = 0.9;
    static readonly TimeSpan ExpiringSoonWindow = TimeSpan.FromDays(10);

    public static bool IsComplimentarySingleUser(SeqLicense? license) => license == null;

    public static int? LicensedUsers(SeqLicense? license) => license == null ? IndividualLicensedUsers : license.LicensedUsers;

    public static bool IsSubscription(SeqLicense? license) => license is { SubscriptionId: not null, ValidToUtc: not null };

    public static bool IsTrial(SeqLicense? license) => license is { SubscriptionId: null, ValidToUtc: not null };

    /// <summary>
    /// The property pattern fails on null, so no license is not perpetual.
    /// </summary>
    public static bool IsPerpetual(SeqLicense? license) => license is { ValidToUtc: null };

    /// <summary>
    /// Only a license with an end date can expire, and the end moment itself counts as expired.
    /// </summary>
    public static bool HasExpired(SeqLicense? license) => license?.ValidToUtc is { } validTo && validTo <= DateTime.UtcNow;

    public static bool IsExpiringSoon(SeqLicense? license) => license?.ValidToUtc is { } validTo && IsWithinWindow(validTo, DateTime.UtcNow);

    public static bool IsSupported(SeqLicense? license) => license == null || license.UpgradeUntilUtc > DateTime.UtcNow;

    /// <summary>
    /// The license is dereferenced only after IsPerpetual has shown it is not null.
    /// </summary>
    public static bool IsPerpetualUnsupported(SeqLicense? license, DateTime utcNow) => IsPerpetual(license) && license!.UpgradeUntilUtc <= utcNow;

    public static bool IsApproachingSupportRenewal(SeqLicense? license) => license != null && IsWithinWindow(license.UpgradeUntilUtc, DateTime.UtcNow);

    public static bool CoversCurrentBuild(SeqLicense? license) => license == null || license.UpgradeUntilUtc >= Program.BuildTimestamp;

    /// <summary>
    /// A null cluster count includes clustering; zero excludes it.
    /// </summary>
    public static bool IncludesClustering(SeqLicense? license) => license is { Clusters: null or > 0 };

    public static bool IncludesDatacenterFeatures(SeqLicense? license) => license is { LicensedUsers: null };

    public static int? StorageLimitGigabytes(SeqLicense? license) => license == null ? IndividualStorageLimitGigabytes : license.StorageLimitGigabytes;

    /// <summary>
    /// The long constant makes the multiplication long, so large limits don't overflow int.
    /// </summary>
    public static bool IsOverStorageLimit(SeqLicense? license, long storageBytes) => StorageLimitGigabytes(license) is { } limit && storageBytes > limit * BytesPerGigabyte;

    public static bool IsApproachingStorageLimit(SeqLicense? license, long storageBytes) => StorageLimitGigabytes(license) is { } limit && storageBytes > limit * BytesPerGigabyte * ApproachingLimitFraction;

    /// <summary>
    /// This gives whole gigabytes over the limit, rounded down: 51.5 GB stored against 50 gives 1,
    /// and usage under the limit gives 0 rather than a negative number.
    /// </summary>
    public static long StorageOverGigabytes(SeqLicense? license, long storageBytes) => StorageLimitGigabytes(license) is { } limit ? Math.Max(0, storageBytes - limit * BytesPerGigabyte) / BytesPerGigabyte : 0;

    public static long? MetricSampleLimit(SeqLicense? license) => license?.MetricSampleLimit;

    public static bool IsOverMetricSampleLimit(SeqLicense? license, long metricSamples) => MetricSampleLimit(license) is { } limit && metricSamples > limit;

    public static bool IsApproachingMetricSampleLimit(SeqLicense? license, long metricSamples) => MetricSampleLimit(license) is { } limit && metricSamples > limit * ApproachingLimitFraction;

    /// <summary>
    /// Only a future time at most ten days away qualifies: exactly ten days ahead is inside the
    /// window, and a time already passed is not.
    /// </summary>
    static bool IsWithinWindow(DateTime untilUtc, DateTime utcNow) => untilUtc > utcNow && untilUtc - utcNow <= ExpiringSoonWindow;
}
