/*
 * An Entity for a running task: its description, start time and whether it can be cancelled.
 */
using System;

namespace Seq.Api.Model.Tasks {
    public class RunningTaskEntity : Entity {
        public string Description { get; set; }

        public DateTime StartedAtUtc { get; set; }

        public bool CanCancel { get; set; }
    }
}
