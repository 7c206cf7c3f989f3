/*
 * Holds input settings: a property list created empty, an optional filter, a nullable minimum
 * level and a server-timestamp flag.
 */
using System.Collections.Generic;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Inputs {
    public class InputSettingsPart {
        public List<EventPropertyPart> AppliedProperties { get; set; } = new List<EventPropertyPart>();

        public DescriptiveFilterPart Filter { get; set; }

        /// <summary>
        /// Null is distinct from Verbose, the enum's zero value.
        /// </summary>
        public LogEventLevel? MinimumLevel { get; set; }

        public bool UseServerTimestamps { get; set; }
    }
}
