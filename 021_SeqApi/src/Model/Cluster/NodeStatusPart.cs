/*
 * Carries a node's role and its fail-over trigger as two settable properties.
 */
namespace Seq.Api.Model.Cluster {
    public class NodeStatusPart {
        public NodeRole Role { get; set; }

        public FailOverTrigger FailOverTrigger { get; set; }
    }

    public enum FailOverTrigger {
        Manual,
        OnIngestion
    }
}
