namespace Seq.Util.Platform;

/// <summary>
/// The event store's disk queries, for the server's storage space checks.
/// </summary>
class SystemDiskQuery : Flare.Platform.SystemDiskQuery, IPlatformDiskQuery
{
}
