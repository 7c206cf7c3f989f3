/*
 * Deletion check for a user. It gathers the dashboards the user owns and passes them, together
 * with the registered dashboard deletion policies, to the base class's
 * CanDeleteDependentDocuments, which supplies the reason and the follow-up action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draritro;
using Draritro.Deletion;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.Monitoring.Deletions
{
    public class DashboardOwnerDeletedPolicy : DeletionPolicy, IDeletionPolicy<User>
    {
        private readonly IEnumerable<IDeletionPolicy<Dashboard>> _dashboardPolicies;

        public DashboardOwnerDeletedPolicy(IDocumentSession store, IEnumerable<IDeletionPolicy<Dashboard>> dashboardPolicies) : base(store)
        {
            _dashboardPolicies = dashboardPolicies;
        }

        public bool CanDelete(User document, out string reason, out Action doIt)
        {
            // Dashboards with no owner or a different owner are left out, so they play no part in
            // a user's deletion.
            var dependentDocuments = Store
                .Enumerate<Dashboard>()
                .Where(a => a.Value.OwnerId == document.Id)
                .Select(d => d.Value)
                .ToList();

            return CanDeleteDependentDocuments(dependentDocuments, _dashboardPolicies,
                "A dashboard owned by the user can't be deleted", out reason, out doIt);
        }
    }
}
