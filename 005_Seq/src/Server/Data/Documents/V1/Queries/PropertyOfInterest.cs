/*
 * Defines two persisted shapes for properties attached to old queries: a tagged property
 * identified by name, and a property of interest identified by name plus an event type hash. The
 * parameterless constructors exist for persistence and are marked obsolete, so calling them from
 * code raises a warning.
 */
using System;

namespace Seq.Server.Data.Documents.V1.Queries
{
    [Obsolete("Use Signals")]
    public class TaggedProperty
    {
        [Obsolete("Persistence constructor")]
        public TaggedProperty()
        {
        }

        public TaggedProperty(string propertyName)
        {
            this.PropertyName = propertyName;
        }


        public string PropertyName { get; set; }
    }

    [Obsolete("Use Signals")]
    public class PropertyOfInterest
    {
        [Obsolete("Persistence constructor")]
        public PropertyOfInterest()
        {
        }

        public PropertyOfInterest(string propertyName, uint eventTypeHash)
        {
            PropertyName = propertyName;
            EventTypeHash = eventTypeHash;
        }

        public string PropertyName { get; set; }
        public uint EventTypeHash { get; set; }
    }
}
