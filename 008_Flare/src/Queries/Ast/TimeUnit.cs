/*
 * Units a TimeComponent can carry; Unspecified is the default value.
 */
namespace Flare.Queries.Ast
{
    public enum TimeUnit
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
