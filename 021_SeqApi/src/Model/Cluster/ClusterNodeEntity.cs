/*
 * Describes a cluster node as an Entity, with its listen URIs as strings, connection and leading
 * flags, and timing and operation counters.
 */
namespace Seq.Api.Model.Cluster {
    public class ClusterNodeEntity : Entity {
        public string Name { get; set; }

        public string ClusterListenUri { get; set; }

        public string InternalListenUri { get; set; }

        public bool IsUpToDate { get; set; }

        /// <summary>
        /// The nullable timing and operation fields here and below stay null until assigned, while
        /// the bool flags default to false.
        /// </summary>
        public double? DataAgeMilliseconds { get; set; }

        public double? MillisecondsSinceActiveSync { get; set; }

        public int? TotalActiveOps { get; set; }

        public int? RemainingActiveOps { get; set; }

        public double? MillisecondsSinceLastHeartbeat { get; set; }

        public bool IsConnected { get; set; }

        public bool IsLeading { get; set; }
    }
}
