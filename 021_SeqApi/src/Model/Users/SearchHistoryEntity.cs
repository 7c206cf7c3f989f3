/*
 * An Entity holding recent and pinned search strings, both starting as empty lists, and how many
 * recent searches are kept.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Users {
    public class SearchHistoryEntity : Entity {
        public int RetainedRecentSearches { get; set; }

        public List<string> Recent { get; set; } = new List<string>();

        public List<string> Pinned { get; set; } = new List<string>();
    }
}
