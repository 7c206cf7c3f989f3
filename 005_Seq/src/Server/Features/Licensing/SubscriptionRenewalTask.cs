/*
 * Runs the subscription renewal check each time the task runner invokes it. The cancellation token
 * is not passed on, and the check returns early unless the license is inside its renewal window.
 */
using System.Threading;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Licensing
{
    [ServerTask("Subscription renewal check", 3600000)]
    class SubscriptionRenewalTask : IServerTask
    {
        readonly SubscriptionRenewal _subscriptionRenewal;

        public SubscriptionRenewalTask(SubscriptionRenewal subscriptionRenewal)
        {
            _subscriptionRenewal = subscriptionRenewal;
        }

        public void Execute(CancellationToken cancel)
        {
            _subscriptionRenewal.Check();
        }
    }
}
