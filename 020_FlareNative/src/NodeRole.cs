namespace Flare.Native;

/// <summary>
/// The role a clustered store starts in.
/// </summary>
public enum NodeRole
{
    Server = 0,
    Client = 1,
}
