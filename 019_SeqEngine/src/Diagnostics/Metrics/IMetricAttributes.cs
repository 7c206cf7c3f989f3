/*
 * Supplies a metric's attributes as key and value pairs.
 */
using System.Collections.Generic;

namespace Seq.Engine.Diagnostics.Metrics;

public interface IMetricAttributes
{
    IEnumerable<KeyValuePair<string, object>> GetAttributes();
}
