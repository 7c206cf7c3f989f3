/*
 * Time units from nanosecond to day, with Unspecified first.
 */
namespace Seq.Storage.Queries.Parser
{
    enum TimeUnit
    {
        Unspecified,
        Nanosecond,
        Microsecond,
        Millisecond,
        Second,
        Minute,
        Hour,
        Day
    }
}
