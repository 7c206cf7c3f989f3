/*
 * Lists two node roles; Leader is 0, so it is the default value.
 */
namespace Seq.Api.Model.Cluster {
    public enum NodeRole {
        Leader,
        Follower
    }
}
