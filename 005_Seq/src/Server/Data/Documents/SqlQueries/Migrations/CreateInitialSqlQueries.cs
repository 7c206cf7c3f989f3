/*
 * Migration that creates four SQL queries, each described as "Automatically created": hourly event
 * counts, storage used per event type, available property names, and the latest events as a table.
 * Each query is created as its own document with the title given here.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.SqlQueries.Migrations
{
    [Migration(330, "Configure default SQL queries")]
    public class CreateInitialSqlQueries : IMigration
    {
        public void Apply(DraritroSession session)
        {
            // Counts events in one-hour buckets across the stream.
            var countByHour = "select count(*) from stream group by time(1h)";

            var countByHourQuery = new SqlQuery("Count by Hour", countByHour)
            {
                Description = "Automatically created"
            };
            session.Create(countByHourQuery);

            // Sums document length per event type and lists the ten largest types first, with a
            // sample message template for each.
            const string spaceByEventType = @"select count(*) as Occurrences,
       sum(Length(@Document)) as TotalChars,
       ToHexString(first(@EventType)) as EventType,
       first(@MessageTemplate) as MessageTemplate
from stream
group by @EventType
order by TotalChars desc
limit 10";

            var spaceByEventTypeQuery = new SqlQuery("Space by Event Type", spaceByEventType)
            {
                Description = "Automatically created"
            };
            session.Create(spaceByEventTypeQuery);

            // Lists the property names present in the stream.
            const string properties = @"select names() from stream";

            var propertiesQuery = new SqlQuery("Available Properties", properties)
            {
                Description = "Automatically created"
            };
            session.Create(propertiesQuery);

            // Shows the ten most recent events, with the timestamp as ISO text and the event type
            // as hex.
            const string asTable = @"select ToIsoString(@Timestamp) as Timestamp,  @Level,
       ToHexString(@EventType) as EventType,  @Message, @Exception, @Properties
from stream
order by Timestamp desc
limit 10";

            var asTableQuery = new SqlQuery("Latest as Table", asTable)
            {
                Description = "Automatically created"
            };
            session.Create(asTableQuery);
        }
    }
}
