/*
 * The two conditions under which a follower node may switch to leader.
 */
namespace Seq.Cluster
{
    enum FailOverTrigger
    {
        Manual,
        OnIngestion
    }
}
