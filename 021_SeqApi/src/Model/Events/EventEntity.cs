/*
 * Describes an event as an Entity, with its timestamp, type and level as strings, along with its
 * properties, template tokens, exception text and rendered message.
 */
using System.Collections.Generic;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Events {
    public class EventEntity : Entity {
        public string Timestamp { get; set; }

        /// <summary>
        /// Both lists stay null until they are assigned.
        /// </summary>
        public List<EventPropertyPart> Properties { get; set; }

        public List<MessageTemplateTokenPart> MessageTemplateTokens { get; set; }

        public string EventType { get; set; }

        public string Level { get; set; }

        public string Exception { get; set; }

        public string RenderedMessage { get; set; }
    }
}
