using System.Collections.Generic;

namespace Seq.Server.Web.Api.Legacy
{
    /// <summary>
    /// A set of points for a histogram.
    /// </summary>
    public class HistogramPart
    {
        /// <summary>
        /// Construct a HistogramPart.
        /// </summary>
        public HistogramPart()
        {
            // Starts with an empty list so callers and serializers never see a null Points
            // collection.
            Points = new List<HistogramSlice>();
        }

        /// <summary>
        /// The histogram points.
        /// </summary>
        public IList<HistogramSlice> Points { get; set; }
    }
}
