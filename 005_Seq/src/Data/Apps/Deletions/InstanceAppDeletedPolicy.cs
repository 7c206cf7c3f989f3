/*
 * Decides whether a hosted app can be deleted. It collects every app instance whose AppId equals
 * the app's Id and returns the result of CanDeleteDependentDocuments with its reason.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Metastore;

namespace Seq.Data.Apps.Deletions;

class InstanceAppDeletedPolicy(DocumentSession store) : DeletionPolicy(store), IDeletionPolicy<HostedApp>
{
    public bool CanDelete(HostedApp document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        var referringInstances = Store.LoadAll<AppInstance>().Where(a => a.AppId == document.Id).ToList();
        return CanDeleteDependentDocuments(referringInstances, plan, "An instance of the app can't be deleted", out reason);
    }
}
