/*
 * Lists time units from nanosecond to day. Unspecified comes first, so it is the default value.
 */
using Seq.Engine.Queries;

namespace Seq.Engine.Queries.Ast;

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
