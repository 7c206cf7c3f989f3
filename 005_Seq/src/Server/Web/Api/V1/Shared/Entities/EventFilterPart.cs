/*
 * Obsolete V1 API part describing one event filter: its expression, its description text and two
 * display flags.
 */
using System;

namespace Seq.Server.Web.Api.V1.Shared.Entities
{
    [Obsolete("Use Signals")]
    public class EventFilterPart
    {
        public string Description { get; set; }
        public string Filter { get; set; }
        public bool DisplayAsExclusion { get; set; }
        public bool IsFriendlyDescription { get; set; }
    }
}
