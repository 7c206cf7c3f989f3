namespace Seq.Storage.Events
{
    /// <summary>
    /// What the diagnostics read from the store itself.
    /// </summary>
    public interface IRawStorage
    {
        CacheMetrics GetCacheMetrics();
        DiskMetrics GetDiskMetrics();
    }
}
