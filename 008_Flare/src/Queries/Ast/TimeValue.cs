/*
 * Represents a duration as a sequence of components. It prints by concatenating their text and
 * converts by summing each component's TimeSpan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Queries.Ast
{
    public class TimeValue
    {
        public TimeComponent[] Components { get; }

        public TimeValue(IEnumerable<TimeComponent> components)
        {
            Components = components.ToArray();
        }

        public string DumpFormat => string.Join("", Components.Select(c => c.DumpFormat));

        /// <summary>
        /// With no components, the sum starts and stays at TimeSpan.Zero.
        /// </summary>
        public TimeSpan ToTimeSpan() => Components.Aggregate(TimeSpan.Zero, (a, c) => a + c.ToTimeSpan());
    }
}
