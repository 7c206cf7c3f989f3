/*
 * Gives each query whose TaggedProperties is null an empty list.
 */
using Draritro.Migration;
using Draritro;

namespace Seq.Server.Data.Documents.V1.Queries.Migrations
{
    [Migration(31, "Add new TaggedProperties filter to Queries")]
    class CreateEmptyTaggedProperties : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var query in session.Enumerate<Query>())
            {
                var updated = false;

                if (query.Value.TaggedProperties == null)
                {
                    query.Value.TaggedProperties = new System.Collections.Generic.List<TaggedProperty>();
                    updated = true;
                }

                // Only queries that were changed are written back.
                if (updated)
                    session.Update(query.Value);
            }
        }
    }
}
