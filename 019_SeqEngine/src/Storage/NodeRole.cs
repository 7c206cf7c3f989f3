namespace Seq.Engine.Storage;

/// <summary>
/// The role a clustered storage engine starts in.
/// </summary>
public enum NodeRole
{
    Leader,
    Follower
}
