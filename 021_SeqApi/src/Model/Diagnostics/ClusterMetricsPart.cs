/*
 * Holds four unsigned 64-bit connection counters: accepted, invalid key, not established and
 * established.
 */
namespace Seq.Api.Model.Diagnostics {
    public class ClusterMetricsPart {
        public ulong ConnectionAccepted { get; set; }

        public ulong ConnectionInvalidKey { get; set; }

        public ulong ConnectionNotEstablished { get; set; }

        public ulong ConnectionEstablished { get; set; }
    }
}
