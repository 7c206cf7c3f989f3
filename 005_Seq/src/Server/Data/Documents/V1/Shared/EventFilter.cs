/*
 * An old persisted filter: expression text, a description, whether that description is friendly,
 * and whether to show it as an exclusion.
 */
using System;

namespace Seq.Server.Data.Documents.V1.Shared
{
    [Obsolete("Use SignalFilter")]
    public class EventFilter
    {
        public string Description { get; set; }
        public string Filter { get; set; }
        public bool DisplayAsExclusion { get; set; }
        public bool IsFriendlyDescription { get; set; }
    }
}
