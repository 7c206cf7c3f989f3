using Autofac;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Serilog;

namespace Seq.Data;

/// <summary>
/// A two-phase deletion plan: first consult the removals' policies, then apply them (if not rejected).
/// </summary>
public sealed class DeletionPlan
{
   static readonly ILogger Log = global::Serilog.Log.ForContext<DeletionPlan>();

   readonly DocumentSession _store;
   readonly IComponentContext _componentContext;

   /// <summary>
   /// Moves from Planning to either Rejected or Applying. Applying becomes Applied only on success,
   /// so a failed Apply cannot be retried.
   /// </summary>
   State _state;
   string? _rejection;

   /// <summary>
   /// Ordinal set of ids already scheduled for removal, shared by checked and unchecked removals.
   /// Apply-time updates are skipped for these ids.
   /// </summary>
   readonly HashSet<string> _removing = new(StringComparer.Ordinal);
   readonly List<Action> _removals = [];
   readonly List<Action> _updates = [];

   /// <summary>
   /// One DocumentUpdate per id merges every mutate scheduled for that document.
   /// </summary>
   readonly Dictionary<string, DocumentUpdate> _documentUpdates = new(StringComparer.Ordinal);
   readonly List<Action> _reconciliations = [];

   public DeletionPlan(DocumentSession store, IComponentContext componentContext)
   {
      _store = store ?? throw new ArgumentNullException(nameof(store));
      _componentContext = componentContext ?? throw new ArgumentNullException(nameof(componentContext));

   }

   /// <summary>
   /// Schedule removal of the document if approved by the <see cref="IDeletionPolicy{T}"/>.
   /// </summary>
   /// <typeparam name="TDocument">The document type.</typeparam>
   /// <param name="document">The document to remove.</param>
   /// <param name="reason">If not approved, the reason for rejection.</param>
   /// <returns><code>true</code>, if the document can be deleted, otherwise <code>false</code>. Plan is permanently rejected if not.</returns>
   public bool TryScheduleRemove<TDocument>(TDocument document, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? reason) where TDocument : Document
   {
      if (document is null)
         throw new ArgumentNullException(nameof(document));

      if (document.Id is null)
         throw new ArgumentException("A document id must be allocated.", nameof(document));

      EnsurePlanning();

      // The id is claimed before policies run, so a cascade that reaches this document again
      // returns true immediately instead of recursing.
      if (!_removing.Add(document.Id))
      {
         // Already scheduled for removal by an earlier policy or by a dependent's removal cascade
         reason = null;
         return true;
      }

      try
      {
         // Policies are resolved for the static TDocument type. With none registered, removal is
         // approved.
         foreach (var policy in _componentContext.Resolve<IEnumerable<IDeletionPolicy<TDocument>>>())
         {
            if (!policy.CanDelete(document, this, out reason))
            {
               Reject(reason);
               return false;
            }

            // A policy can return true after a nested call rejected the plan, for example by
            // ignoring a failed TryScheduleRemove. The recorded rejection is then returned.
            if (_state == State.Rejected)
            {
               reason = _rejection!;
               return false;
            }
         }
      }
      catch
      {
         // A throwing policy permanently rejects the plan before the exception propagates.
         Reject("A deletion policy failed.");
         throw;
      }

      // This is added after the policies run, so removals that the policies cascade to dependents
      // run before this document's removal.
      _removals.Add(() => _store.Remove(document));
      reason = null;
      return true;
   }

   /// <summary>
   /// Schedule removal without consulting deletion policies.
   /// </summary>
   public void ScheduleRemoveUnchecked<TDocument>(string id) where TDocument : Document
   {
      if (id == null)
         throw new ArgumentNullException(nameof(id));

      EnsurePlanning();

      EnsureIdOf<TDocument>(id);
      VersionedDocument.EnsureRemovableById(typeof(TDocument), id);

      if (_removing.Add(id))
         _removals.Add(() => _store.Remove<TDocument>(id));
   }

   /// <summary>
   /// Schedule updating the specified document when <see cref="Apply"/> is called.
   /// The document state at apply time is passed to <paramref name="mutate"/>; if
   /// it returns false and no other mutate returns true for the same id,
   /// nothing is stored.
   /// </summary>
   public void ScheduleUpdate<TDocument>(string id, Func<TDocument, bool> mutate) where TDocument : Document
   {
      if (id == null)
         throw new ArgumentNullException(nameof(id));

      if (mutate == null)
         throw new ArgumentNullException(nameof(mutate));

      EnsurePlanning();

      EnsureIdOf<TDocument>(id);

      if (!_documentUpdates.TryGetValue(id, out var update))
      {
         var documentUpdate = new DocumentUpdate<TDocument>(id);
         _documentUpdates.Add(id, documentUpdate);
         // Updates run in the order each id was first scheduled, interleaved with unchecked
         // updates.
         _updates.Add(() => documentUpdate.Apply(this));
         update = documentUpdate;
      }

      if (update is not DocumentUpdate<TDocument> typedUpdate)
         throw new InvalidOperationException("A change to `" + id + "` is already scheduled for a different document type.");

      typedUpdate.Add(mutate);
   }

   /// <summary>
   /// Schedule an arbitrary update, run before the removals when <see cref="Apply"/> is called.
   /// </summary>
   public void ScheduleUpdateUnchecked(Action update)
   {
      if (update == null)
         throw new ArgumentNullException(nameof(update));

      EnsurePlanning();

      _updates.Add(update);
   }

   /// <summary>
   /// Schedule state reconciliation to perform after the removals and updates.
   /// </summary>
   public void Finally(Action reconcile)
   {
      if (reconcile == null)
         throw new ArgumentNullException(nameof(reconcile));

      EnsurePlanning();

      _reconciliations.Add(reconcile);
   }

   /// <summary>
   /// Apply the scheduled updates, then the removals, if not rejected. Does not roll back.
   /// </summary>
   public void Apply()
   {
      if (_state != State.Planning)
         throw new InvalidOperationException(
            _state == State.Rejected
               ? "The plan can't be applied, because it was rejected: " + _rejection
               : "The plan has already been applied.");

      // The state is set before any action runs, so an action that tries to schedule more work
      // throws.
      _state = State.Applying;

      var completed = 0;
      // Counts updates then removals. With 3 updates and 2 removals, a failure in the second
      // removal logs "4 of 5".
      try
      {
         foreach (var update in _updates)
         {
            update();
            completed++;
         }

         foreach (var removal in _removals)
         {
            removal();
            completed++;
         }

         _state = State.Applied;
      }
      catch when (completed > 0)
      {
         Log.Warning("A deletion plan failed after {CompletedActionCount} of {ActionCount} updates and removals were made; these are not rolled back", completed, _updates.Count + _removals.Count);
         throw;
      }
      finally
      {
         // Reconciliations run after success or failure. Each one's exception is logged and
         // swallowed, so it never replaces the original exception.
         foreach (var reconcile in _reconciliations)
         {
            try
            {
               reconcile();
            }
            catch (Exception ex)
            {
               Log.Error(ex, "Could not reconcile state with the document store after applying a deletion plan");
            }
         }
      }
   }

   void Reject(string? reason)
   {
      // The first rejection reason is kept.
      if (_state == State.Rejected)
         return;

      _state = State.Rejected;
      _rejection = reason;
   }

   void EnsurePlanning()
   {
      switch (_state)
      {
         case State.Planning:
            return;
         case State.Rejected:
            throw new InvalidOperationException("The plan can't be added to, because it was rejected: " + _rejection);
         default:
            throw new InvalidOperationException("The plan can't be added to once it has been applied.");
      }
   }

   static void EnsureIdOf<TDocument>(string id)
   {
      if (!MetastoreDocument.Is<TDocument>(id))
         throw new ArgumentException($"Id `{id}` does not refer to a {typeof(TDocument)}.", nameof(id));
   }

   enum State
   {
      Planning,
      Rejected,
      Applying,
      Applied
   }

   abstract class DocumentUpdate;

   sealed class DocumentUpdate<TDocument> : DocumentUpdate where TDocument : Document
   {
      readonly string id;
      readonly List<Func<TDocument, bool>> _mutations;

      public DocumentUpdate(string id) {
         this.id = id;
         _mutations = new List<Func<TDocument, bool>>();
      }

      public void Add(Func<TDocument, bool> mutate) => _mutations.Add(mutate);

      public void Apply(DeletionPlan plan) {
         // A removal of the same id wins over any update to it.
         if (plan._removing.Contains(id))
            return; // Supersedes this update

         // A document that is gone at apply time is skipped silently.
         if (!plan._store.TryLoad<TDocument>(id, out var document))
            return;

         var mutated = false;
         // Every mutate runs, even after one returns true, and each sees the earlier mutates'
         // changes. The document is stored only if at least one returned true.
         foreach (var mutate in _mutations)
         {
            if (mutate(document))
               mutated = true;
         }

         if (!mutated)
            return;

         plan._store.Store(document);
      }
   }
}
