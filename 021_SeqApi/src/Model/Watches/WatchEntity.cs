/*
 * An Entity for a watch: its owner, signal ids and filter, and a count kept since the time it was
 * last reset. SignalIds starts null on a new instance, not empty.
 */
using System;
using System.Collections.Generic;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Watches {
    public class WatchEntity : Entity {
        public string OwnerId { get; set; }

        public string Description { get; set; }

        public List<string> SignalIds { get; set; }

        public DescriptiveFilterPart Filter { get; set; }

        public long CountSinceReset { get; set; }

        public DateTime ResetAtUtc { get; set; }

        public string DisplayStyle { get; set; }
    }
}
