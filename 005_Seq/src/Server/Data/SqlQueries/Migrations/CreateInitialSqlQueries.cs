/*
 * Migration 330 creates four SQL queries with fixed titles and text. Each is marked with the
 * description "Automatically created" and added through session.Create.
 */
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.SqlQueries.Migrations;

[Migration(330, "Configure default SQL queries")]
class CreateInitialSqlQueries : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Counts events in one-hour time buckets.
        var t1 = "select count(*) from stream group by time(1h)";

        var q1 = new SqlQuery("Count by Hour", t1)
        {
            Description = "Automatically created",
        };
        
        session.Create(q1);
            
        // For each event type this gives the number of occurrences, the total JSON length of
        // @Data, and a sample template. It keeps the ten types with the largest TotalChars. The
        // verbatim string stores its line breaks and indentation as part of the SQL text.
        var t2 = @"select count(*) as Occurrences,
       sum(Length(ToJson(@Data))) as TotalChars,
       ToHexString(first(@EventType)) as EventType,
       first(@MessageTemplate) as MessageTemplate
from stream
group by @EventType
order by TotalChars desc
limit 10";

        var q2 = new SqlQuery("Space by Event Type", t2)
        {
            Description = "Automatically created",
        };

        session.Create(q2);
            
        // Lists the distinct sets of property keys found on events.
        var t3 = "select distinct(Keys(@Properties)) from stream";

        var q3 = new SqlQuery("Available Properties", t3)
        {
            Description = "Automatically created",
        };

        session.Create(q3);

        // Shows the ten most recent events as table columns, newest first.
        var t4 = @"select ToIsoString(@Timestamp) as Timestamp,  @Level,
       ToHexString(@EventType) as EventType,  @Message, @Exception, @Properties
from stream
order by Timestamp desc
limit 10";

        var q4 = new SqlQuery("Latest as Table", t4)
        {
            Description = "Automatically created",
        };
            
        session.Create(q4);
            
    }
}
