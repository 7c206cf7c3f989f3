using Seq.Tasks;

namespace Seq.Features.Licensing
{
    /// <summary>
    /// Regularly checks for an update to the license and updates it when one exists.
    /// </summary>
    [ServerTask("Automatic license renewal check", 60000, false)]
    class SubscriptionRefreshTask : IServerTask
    {
        readonly AutomaticSubscriptionRefresher _refresher;

        public SubscriptionRefreshTask(AutomaticSubscriptionRefresher refresher)
        {
            _refresher = refresher ?? throw new System.ArgumentNullException(nameof(refresher));
        }

        public void Execute(System.Threading.CancellationToken cancel)
        {
            // Blocks the task until the refresh completes or the cancellation token fires.
            _refresher.TryRefresh(cancel).Wait(cancel);
        }
    }
}
