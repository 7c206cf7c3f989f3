/*
 * Seeds four SQL queries over the event stream, each described as "Automatically created": event
 * counts per hour, the ten event types whose data takes the most characters, the distinct property
 * names, and the ten latest events shown as a table.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Queries.Migrations;

[Migration(330, "Configure default SQL queries")]
class CreateInitialQueries : IMigration
{
    public void Apply(DocumentSession session)
    {
        // The Query constructor throws on a blank title or null SQL, so these titles and texts
        // must stay non-empty.
        var count = "select count(*) from stream group by time(1h)";
        var countQuery = new Query("Count by Hour", count)
        {
            Description = "Automatically created"
        };
        session.Create(countQuery);

        // Groups by event type, sums Length(ToJson(@Data)) per group as TotalChars, then keeps the
        // 10 groups with the largest totals.
        var spaceByType = @"select count(*) as Occurrences,
       sum(Length(ToJson(@Data))) as TotalChars,
       ToHexString(first(@EventType)) as EventType,
       first(@MessageTemplate) as MessageTemplate
from stream
group by @EventType
order by TotalChars desc
limit 10";
        var spaceByTypeQuery = new Query("Space by Event Type", spaceByType)
        {
            Description = "Automatically created"
        };
        session.Create(spaceByTypeQuery);

        // Keys(@Properties) gives each event's property names, and distinct reduces them to the
        // set found across the stream.
        var availableProps = @"select distinct(Keys(@Properties)) from stream";
        var propsQuery = new Query("Available Properties", availableProps)
        {
            Description = "Automatically created"
        };
        session.Create(propsQuery);

        // Sorts on the Timestamp alias produced by ToIsoString and keeps the first 10 rows.
        var latestTable = @"select ToIsoString(@Timestamp) as Timestamp,  @Level,
       ToHexString(@EventType) as EventType,  @Message, @Exception, @Properties
from stream
order by Timestamp desc
limit 10";
        var latestTableQuery = new Query("Latest as Table", latestTable)
        {
            Description = "Automatically created"
        };
        session.Create(latestTableQuery);
    }
}
