/*
 * Makes one refresh attempt. It goes ahead only when the current license is a subscription and the
 * stored server license opts into automatic refresh. It then asks the remote service for new text,
 * which is parsed and verified before it replaces the stored text. The subscription status is
 * refreshed afterwards so that it reflects the stored license.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seq.Metastore;
using Serilog;

namespace Seq.Features.Licensing;

/// <summary>
/// Asks the remote refresh service for a renewed subscription license, and stores one that it
/// returns only after the license has been verified.
/// </summary>
class AutomaticSubscriptionRefresher
{
    readonly DocumentStore _documentStore;
    readonly ISubscriptionStatus _subscriptionStatus;
    readonly IRemoteSubscriptionRefresh _remoteRefresh;

    public AutomaticSubscriptionRefresher(DocumentStore documentStore, ISubscriptionStatus subscriptionStatus, IRemoteSubscriptionRefresh remoteRefresh)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _subscriptionStatus = subscriptionStatus ?? throw new ArgumentNullException(nameof(subscriptionStatus));
        _remoteRefresh = remoteRefresh ?? throw new ArgumentNullException(nameof(remoteRefresh));
    }

    public async Task TryRefresh(CancellationToken cancel)
    {
        // The subscription id, expiry and user count read here are what the remote service is
        // asked about.
        if (!_subscriptionStatus.IsSubscription(out var subscriptionId, out var validTo, out var users))
            return;

        using var session = _documentStore.BeginSession();
        var license = session.Load<Data.License.License>(Data.License.License.ServerLicenseId);
        if (license is not { AutomaticallyRefresh: true })
            return;

        try
        {
            var (automatic, licenseText) = await _remoteRefresh.TryAutomaticRefresh(subscriptionId!, validTo, users, license.LicenseText, cancel);
            // A refusal or missing text leaves the stored license as it was.
            if (!automatic || licenseText == null)
                return;

            // ParseAndValidate throws for text it can't verify, so the text is stored only once
            // parsing succeeds; the catch below logs the exception.
            var renewed = LicenseParser.ParseAndValidate(licenseText);
            Log.Information("Subscription license refreshed; valid until {ValidTo}", renewed.ValidToUtc);
            license.LicenseText = licenseText;
            session.Store(license);
            _subscriptionStatus.Refresh();
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested)
        {
            // The filter lets exceptions through once cancellation is requested; any other failure
            // is logged instead of thrown.
            Log.Error(ex, "Could not refresh the subscription license");
        }
    }
}
