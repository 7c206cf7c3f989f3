/*
 * Describes a metrics view as an Entity with a title, a description, an owner, a protection flag,
 * expression and dimension filters, group key expressions and pinned standalone metrics.
 */
using System.Collections.Generic;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Metrics {
    public class ViewEntity : Entity {
        public string Title { get; set; }

        public string Description { get; set; }

        public string OwnerId { get; set; }

        public bool IsProtected { get; set; }

        /// <summary>
        /// All four lists are created empty, so a new view can be filled in without null checks.
        /// </summary>
        public List<DescriptiveFilterPart> Filters { get; set; } = new List<DescriptiveFilterPart>();

        public List<DimensionFilterPart> DimensionFilters { get; set; } = new List<DimensionFilterPart>();

        public List<string> GroupKeyExpressions { get; set; } = new List<string>();

        public List<StandaloneMetricPart> PinnedMetrics { get; set; } = new List<StandaloneMetricPart>();
    }
}
