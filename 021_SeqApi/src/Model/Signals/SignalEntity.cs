/*
 * Describes a signal as an Entity with a title, a description, an owner, protection and
 * index-suppression flags, filter and column lists, a grouping and an explicit group name.
 */
using System.Collections.Generic;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Signals {
    public class SignalEntity : Entity {
        public string Title { get; set; }

        public string Description { get; set; }

        public string OwnerId { get; set; }

        public bool IsProtected { get; set; }

        public bool IsIndexSuppressed { get; set; }

        /// <summary>
        /// Both lists are created empty, while Grouping keeps its type's default until it is set.
        /// </summary>
        public List<DescriptiveFilterPart> Filters { get; set; } = new List<DescriptiveFilterPart>();

        public List<SignalColumnPart> Columns { get; set; } = new List<SignalColumnPart>();

        public SignalGrouping Grouping { get; set; }

        public string ExplicitGroupName { get; set; }
    }
}
