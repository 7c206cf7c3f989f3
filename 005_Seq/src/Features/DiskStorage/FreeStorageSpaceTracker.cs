/*
 * Holds the latest free-space snapshot and swaps in a whole new record on each Update, so readers
 * see one consistent set of values.
 */
using Seq.Config;

namespace Seq.Features.DiskStorage;

class FreeStorageSpaceTracker
{
    /// <summary>
    /// Marked volatile so a Read on another thread sees the newest reference without locking.
    /// </summary>
    private volatile FreeStorageSpace _state;

    public FreeStorageSpaceTracker(SeqStorageConfig storageConfig)
    {
        // Checking starts enabled unless the config disables it, and exhaustion starts as false.
        _state = new FreeStorageSpace(!storageConfig.DisableFreeDiskSpaceChecking, false, null);
    }

    public void Update(bool isCheckingEnabled, bool isFreeSpaceExhausted, long? spaceRemainingBytes)
    {
        _state = new FreeStorageSpace(isCheckingEnabled, isFreeSpaceExhausted, spaceRemainingBytes);
    }

    public FreeStorageSpace Read() => _state;
}
