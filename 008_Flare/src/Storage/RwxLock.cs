using System;
using System.Threading;

namespace Flare.Storage
{
    /// <summary>
    /// Readers/writer/exclusive.
    /// Used to lock reads and writes.
    /// Writes acquire a mutex; reads enter a <see cref="ReaderWriterLockSlim"/> as read.
    /// Both are acquired with the configured timeout.
    /// </summary>
    internal class RwxLock
    {
        private readonly TimeSpan _acquireTimeout;
        private readonly object _writeLock = new();

        /// <summary>
        /// Reads and writes use separate locks, so holding one does not exclude the other.
        /// </summary>
        private readonly ReaderWriterLockSlim _readExclusiveLock = new();

        public RwxLock(TimeSpan acquireTimeout)
        {
            _acquireTimeout = acquireTimeout;
        }

        public bool TryAcquireWriteLock()
        {
            return Monitor.TryEnter(_writeLock, _acquireTimeout);
        }

        public void ReleaseWriteLock()
        {
            // Monitor is tied to a thread: this must run on the thread whose TryAcquireWriteLock
            // returned true, or Monitor.Exit throws SynchronizationLockException.
            Monitor.Exit(_writeLock);
        }

        public bool TryAcquireReadLock()
        {
            // The lock uses the default no-recursion policy, so entering it again on a thread that
            // already holds it throws LockRecursionException.
            return _readExclusiveLock.TryEnterReadLock(_acquireTimeout);
        }

        public void ReleaseReadLock()
        {
            _readExclusiveLock.ExitReadLock();
        }
    }
}
