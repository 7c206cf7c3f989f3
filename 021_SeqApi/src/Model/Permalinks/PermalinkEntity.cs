/*
 * Links an event id to an optional embedded event, an owner id and a creation time.
 */
using System;
using Seq.Api.Model.Events;

namespace Seq.Api.Model.Permalinks {
    public class PermalinkEntity : Entity {
        public string EventId { get; set; }

        public EventEntity Event { get; set; }

        public string OwnerId { get; set; }

        public DateTime CreatedUtc { get; set; }
    }
}
