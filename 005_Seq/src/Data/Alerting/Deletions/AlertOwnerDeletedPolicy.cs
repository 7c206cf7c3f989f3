/*
 * Applies the shared owned-item deletion policy to alerts, keyed by OwnerId and described as "An
 * alert".
 */
using Seq.Metastore;
using Seq.Data.Users.Deletions;

namespace Seq.Data.Alerting.Deletions
{
    class AlertOwnerDeletedPolicy : OwnedItemDeletedPolicy<Alert>
    {
        public AlertOwnerDeletedPolicy(DocumentSession store) : base(store, d => d.OwnerId, "An alert")
        {
        }
    }
}
