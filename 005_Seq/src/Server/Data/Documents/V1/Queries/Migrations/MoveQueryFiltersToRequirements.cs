/*
 * Moves a query's primary filter into its requirements list as a friendly, non-excluding
 * EventFilter, then clears both primary filter fields. Queries with a blank primary filter are not
 * written.
 */
using Seq.Server.Data.Documents.V1.Shared;
using Draritro.Migration;
using Draritro;

namespace Seq.Server.Data.Documents.V1.Queries.Migrations
{
    [Migration(30, "Move filters saved with queries into their requirements lists")]
    class MoveQueryFiltersToRequirements : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var query in session.LoadAll<Query>())
            {
                if (!string.IsNullOrWhiteSpace(query.PrimaryFilter))
                {
                    // PrimaryFilter "A==1" with non-strict form "A=1" gives Description "A=1" and
                    // Filter "A==1"; without a non-strict form, the strict text is used for both.
                    var newRequirement = new EventFilter
                    {
                        DisplayAsExclusion = false,
                        Description = query.PrimaryFilterNonStrict ?? query.PrimaryFilter,
                        Filter = query.PrimaryFilter,
                        IsFriendlyDescription = true
                    };
                    query.Requirements.Add(newRequirement);
                    query.PrimaryFilter = null;
                    query.PrimaryFilterNonStrict = null;
                    session.Store(query.Id, query);
                }
            }
        }
    }
}
