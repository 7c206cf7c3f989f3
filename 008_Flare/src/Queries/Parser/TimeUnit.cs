/*
 * Time units from nanoseconds to days, plus an unspecified value.
 */
namespace Flare.Queries.Parser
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
