/*
 * Describes a pin as an Entity: owner and event ids, a type string, a creation time, the assigning
 * user's id with an optional embedded user, notes and an optional embedded event.
 */
using System;
using Seq.Api.Model.Events;
using Seq.Api.Model.Users;

namespace Seq.Api.Model.Pins {
    public class PinEntity : Entity {
        public string OwnerId { get; set; }

        public string EventId { get; set; }

        public string PinType { get; set; }

        public DateTime CreatedUtc { get; set; }

        public string AssignedByUserId { get; set; }

        public UserEntity AssignedByUser { get; set; }

        public string Notes { get; set; }

        public EventEntity Event { get; set; }
    }
}
