using System;
using System.Collections.Generic;
using Seq.Server.Data.Documents.V1.Shared;

namespace Seq.Server.Data.Documents.V1.Queries
{
    [Obsolete("Use Signal")]
    public class Query : Document
    {
        /// <summary>
        /// Leaves every list null, so stored queries may lack them; migration 31 fills in
        /// TaggedProperties.
        /// </summary>
        [Obsolete("Persistence constructor")]
        public Query()
        {
        }

        /// <summary>
        /// Requires a non-blank title and starts all three lists empty.
        /// </summary>
        public Query(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("A title is required");
            Title = title;
            PropertiesOfInterest = new List<PropertyOfInterest>();
            Requirements = new List<EventFilter>();
            TaggedProperties = new List<TaggedProperty>();
        }

        public string Title { get; set; }

        /// <summary>
        /// A filter on the event stream. Only events matching the filter will be returned.
        /// </summary>
        [Obsolete("Moved to requirements")]
        public string PrimaryFilter { get; set; }

        /// <summary>
        /// A string describing the PrimaryFilter in non-strict terms, e.g. A=1 instead of A==1
        /// </summary>
        [Obsolete("Moved to requirements")]
        public string PrimaryFilterNonStrict { get; set; }

        /// <summary>
        /// Holds the former primary filter after migration 30 and is copied into signal filters by
        /// migration 200.
        /// </summary>
        public List<EventFilter> Requirements { get; set; } 
        public List<PropertyOfInterest> PropertiesOfInterest { get; set; }
        public List<TaggedProperty> TaggedProperties { get; set; }
    }
}
