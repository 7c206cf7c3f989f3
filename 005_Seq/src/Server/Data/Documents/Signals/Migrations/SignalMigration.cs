/*
 * Shared helpers for the migrations: they map old query and view ids to signal ids and convert an
 * old EventFilter into a SignalFilter.
 */
using Seq.Server.Data.Documents.V1.Shared;

namespace Seq.Server.Data.Documents.Signals.Migrations
{
    static class SignalMigration
    {
        public static string MakeSignalIdFromViewId(string viewId)
        {
            if (viewId == null) throw new System.ArgumentNullException("viewId");
            // Replaces every "view-" substring, so "view-12" becomes "signal-v12"; an id without
            // that text is returned unchanged.
            return viewId.Replace("view-", "signal-v");
        }

        public static string MakeSignalIdFromQueryId(string queryId)
        {
            if (queryId == null) throw new System.ArgumentNullException("queryId");
            // Works the same way for queries: "query-7" becomes "signal-q7".
            return queryId.Replace("query-", "signal-q");
        }

        public static SignalFilter EventFilterToSignalFilter(EventFilter requirement)
        {
            var signalFilter = new SignalFilter(requirement.Filter);

            // A friendly description becomes the signal filter's description and exclusion flag;
            // otherwise the description text is kept as the filter's non-strict form.
            if (requirement.IsFriendlyDescription)
            {
                signalFilter.Description = requirement.Description;
                signalFilter.DescriptionIsExcluded = requirement.DisplayAsExclusion;
            }
            else
            {
                signalFilter.FilterNonStrict = requirement.Description;
            }

            return signalFilter;
        }
    }
}
