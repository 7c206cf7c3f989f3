using System;
using System.Threading;
using System.Threading.Tasks;

namespace Seq.Features.Licensing;

/// <summary>
/// Stand-in for the online subscription renewal service, which can't be reached from here: it
/// always refuses, so a subscription license is never renewed automatically and stays subject to
/// its expiry date.
/// </summary>
class HttpRemoteSubscriptionRefresh : IRemoteSubscriptionRefresh
{
    public Task<(bool automatic, string? licenseText)> TryAutomaticRefresh(
        string subscriptionId, DateTime validTo, int? users, string? currentLicenseText,
        CancellationToken cancel)
    {
        return Task.FromResult<(bool, string?)>((false, null));
    }
}
