/*
 * Converts each API key's applied event filter into a signal filter stored as InputFilter, and
 * writes back only keys whose filter has non-blank text.
 */
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Inputs.Migrations
{
    [Migration(210, "Switch API key filter to signal format")]
    class UseSignalFiltersNotEventFilters : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var apiKey in session.Enumerate<ApiKey>())
            {
                if (apiKey.Value.AppliedFilter != null && !string.IsNullOrWhiteSpace(apiKey.Value.AppliedFilter.Filter))
                {
                    // AppliedFilter itself is left in place; only InputFilter is set.
                    apiKey.Value.InputFilter = SignalMigration.EventFilterToSignalFilter(apiKey.Value.AppliedFilter);
                    session.Update(apiKey.Value);
                }
            }
        }
    }
}
