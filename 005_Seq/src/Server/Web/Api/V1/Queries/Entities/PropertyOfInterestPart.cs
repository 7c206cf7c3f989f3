/*
 * Obsolete V1 API part that names a property and its event type.
 */
using System;

namespace Seq.Server.Web.Api.V1.Queries.Entities
{
    [Obsolete("Use Signals")]
    public  class PropertyOfInterestPart
    {
        public string EventType { get; set; }

        public string PropertyName { get; set; }
    }
}
