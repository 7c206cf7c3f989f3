using System.Diagnostics.CodeAnalysis;
using Autofac;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Data;

/// <summary>
/// Base class for deletion policies that work against the document store.
/// </summary>
public abstract class DeletionPolicy
{
   protected DocumentSession Store { get; }

   protected DeletionPolicy(DocumentSession store) {
      Store = store ?? throw new ArgumentNullException(nameof(store));
   }

   /// <summary>
   /// Schedules removal of each dependent; fails if any dependent can't be removed.
   /// </summary>
   protected static bool CanDeleteDependentDocuments<TDocument>(IReadOnlyCollection<TDocument> dependents, DeletionPlan plan, string genericReason, [NotNullWhen(false)] out string? reason) where TDocument : Document
   {
      foreach (var document in dependents)
      {
         // Stops at the first refusal. The plan is then rejected, so the earlier dependents
         // already scheduled are never applied. An empty collection succeeds.
         if (!plan.TryScheduleRemove(document, out reason))
         {
            // For example, "Dependents can't be removed" plus "in use" gives "Dependents can't be
            // removed: in use".
            reason = genericReason + ": " + reason;
            return false;
         }
      }

      reason = null;
      return true;
   }
}
