/*
 * Decides whether documents that depend on one being deleted may go too, and builds the deletion
 * to carry out if they may. Subclasses pass the dependents and the policies for their type to
 * CanDeleteDependentDocuments and receive a yes or no with a reason, plus an apply action. Nothing
 * is removed while checking. All removals wait until the caller runs apply, against the session
 * held in Store.
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Data
{
    abstract class DeletionPolicy
    {
        protected Draritro.DocumentSession Store { get; }

        protected DeletionPolicy(Draritro.DocumentSession store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Every policy is asked about every dependent. The first refusal stops the check, so
        /// nothing gathered so far is run.
        /// </summary>
        protected bool CanDeleteDependentDocuments<TDocument>(
            IEnumerable<TDocument> dependents,
            IEnumerable<IDeletionPolicy<TDocument>> dependentPolicies,
            string genericReason,
            out string reason,
            out Action apply)
            where TDocument : Document
        {
            // On refusal, apply stays null, so callers must check the result before invoking it.
            apply = null;

            var deleteDependents = new List<Action>();
            foreach (var dependent in dependents)
            {
                foreach (var dependentPolicy in dependentPolicies)
                {
                    if (dependentPolicy.CanDelete(dependent, out var dependentPolicyReason,
                            out var deleteDependent))
                    {
                        deleteDependents.Add(deleteDependent);
                    }
                    else
                    {
                        // Example: genericReason "Cannot delete" and policy reason "in use" give
                        // "Cannot delete: in use".
                        reason = genericReason + ": " + dependentPolicyReason;
                        return false;
                    }
                }
            }
            // First runs each dependent's own deletion, in the order collected, and only then
            // removes the dependents themselves by Id.
            apply = () =>
            {
                foreach (var deleteDependent in deleteDependents)
                    deleteDependent();

                foreach (var dependent in dependents)
                    Store.Remove(dependent.Id);
            };
            
            reason = null;
            return true;
        }
    }
}
