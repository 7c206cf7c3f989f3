/*
 * Signal deletion check: a signal may be deleted only when no app instance's input signal
 * expression references its id. No deletion action is returned in either case. When blocked, the
 * reason lists each referencing instance as its title and id.
 */
using System;
using System.Linq;
using Draritro;
using Seq.Server.Data.Documents.Signals;

namespace Seq.Server.Data.Documents.Apps.Deletions
{
    class AppSignalDeletedPolicy : IDeletionPolicy<Signal>
    {
        readonly IDocumentSession _store;

        public AppSignalDeletedPolicy(IDocumentSession store)
        {
            _store = store;
        }

        public bool CanDelete(Signal document, out string reason, out Action doIt)
        {
            doIt = null;

            // Instances with no input expression count as not referencing the signal, through the
            // null-coalescing false.
            var apps = _store.Enumerate<AppInstance>()
                .Where(a => a.Value.InputSignalExpression?.References(document.Id) ?? false)
                .ToList();

            if (apps.Count == 0)
            {
                reason = null;
                return true;
            }

            var names = string.Join(", ", apps.Select(a => $"{a.Value.Title} ({a.Value.Id})"));
            reason = $"The signal is in use by app instances: {names}.";

            return false;
        }
    }
}
