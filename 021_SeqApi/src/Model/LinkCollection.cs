using System;
using System.Collections.Generic;

namespace Seq.Api.Model {
    /// <summary>
    /// Links keyed by their relation, for example "Self".
    /// </summary>
    public class LinkCollection : Dictionary<string, Link> {
        public LinkCollection() : base(StringComparer.OrdinalIgnoreCase) {
        }
    }
}
