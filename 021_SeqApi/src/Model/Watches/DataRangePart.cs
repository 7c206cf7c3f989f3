/*
 * A list of data points; it has no initializer, so it starts null.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Watches {
    public class DataRangePart {
        public List<DataPointPart> Points { get; set; }
    }
}
