/*
 * Holds a running flag and a working-set size in bytes, stored as a long.
 */
namespace Seq.Api.Model.AppInstances {
    public class AppInstanceProcessMetricsPart {
        public bool IsRunning { get; set; }

        public long WorkingSetBytes { get; set; }
    }
}
