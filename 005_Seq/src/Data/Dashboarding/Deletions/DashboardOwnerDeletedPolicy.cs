using Seq.Data.Users.Deletions;
using Seq.Metastore;

namespace Seq.Data.Dashboarding.Deletions;

/// <summary>
/// Applies the owned-item deletion policy to dashboards keyed by OwnerId, with the label "A
/// dashboard".
/// </summary>
class DashboardOwnerDeletedPolicy(DocumentSession store)
    : OwnedItemDeletedPolicy<Dashboard>(store, v => v.OwnerId, "A dashboard");
