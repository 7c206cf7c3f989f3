/*
 * Attempts a remote renewal of a subscription license, returning whether the refresh was automatic
 * together with license text that may be null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Seq.Features.Licensing;

interface IRemoteSubscriptionRefresh
{
    Task<(bool automatic, string? licenseText)> TryAutomaticRefresh(
        string subscriptionId, DateTime validTo, int? users, string? currentLicenseText,
        CancellationToken cancel);
}
