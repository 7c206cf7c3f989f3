/*
 * Describes the root as an Entity with product, version and instance name strings and an
 * enabled-features list that starts null.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Root {
    public class RootEntity : Entity {
        public string Product { get; set; }

        public string Version { get; set; }

        public string InstanceName { get; set; }

        public List<string> EnabledFeatures { get; set; }
    }
}
