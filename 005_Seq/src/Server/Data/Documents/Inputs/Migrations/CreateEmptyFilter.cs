/*
 * Gives every API key whose applied filter is null a new, empty EventFilter.
 */
namespace Seq.Server.Data.Documents.Inputs.Migrations
{
    using Seq.Server.Data.Documents.V1.Shared;
    using Draritro.Migration;
    using Draritro;

    [Migration(11, "Add filter property to API keys")]
    class CreateEmptyFilter : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var apiKey in session.Enumerate<ApiKey>())
            {
                var updated = false;

                if (apiKey.Value.AppliedFilter == null)
                {
                    apiKey.Value.AppliedFilter = new EventFilter();
                    updated = true;
                }

                // Only keys that were changed are written back; keys that already had a filter are
                // left alone.
                if (updated)
                    session.Update(apiKey.Value);
            }
        }
    }
}
