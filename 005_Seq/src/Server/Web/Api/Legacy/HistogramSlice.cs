using System;

namespace Seq.Server.Web.Api.Legacy
{
    /// <summary>
    /// A HistogramSlice contains a count of events in a time bucket.
    /// </summary>
    public class HistogramSlice
    {
        /// <summary>
        /// The UTC instant that starts the slice.
        /// </summary>
        public DateTime SliceStartUtc { get; set; }

        /// <summary>
        /// The count in the interval.
        /// </summary>
        public long Value { get; set; }
    }
}
