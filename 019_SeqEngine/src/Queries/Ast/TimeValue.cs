/*
 * A time value whose components are copied once into an array. It prints them back to back and
 * converts by summing their durations: 1h plus 30m gives ninety minutes, and no components gives
 * Duration.Zero.
 */
using System.Linq;
using Seq.Engine.Time;

namespace Seq.Engine.Queries.Ast;

public class TimeValue
{
    public TimeValue(System.Collections.Generic.IEnumerable<TimeComponent> components)
    {
        Components = components.ToArray();
    }

    public string DumpFormat => string.Join("", Components.Select(c => c.DumpFormat));

    public Duration ToDuration() => Components.Aggregate(Duration.Zero, (a, c) => a + c.ToDuration());

    public TimeComponent[] Components { get; }
}
