/*
 * Combines a Monitor-based write lock, which serializes writers, with a ReaderWriterLockSlim whose
 * read mode is the shared read lock and whose write mode is the exclusive lock. Writers and
 * readers do not block each other; only the exclusive lock, taken while already holding the write
 * lock, shuts out readers as well. Every acquisition waits at most the constructor's timeout.
 */
using System;
using System.Threading;

namespace Flare.Storage.Native
{
    internal class RwxLock
    {
        private readonly TimeSpan _acquireTimeout;
        private readonly object _writeLock = new object();
        private readonly ReaderWriterLockSlim _readExclusiveLock = new ReaderWriterLockSlim();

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
            Monitor.Exit(_writeLock);
        }

        public bool TryAcquireExclusiveLock()
        {
            if (!Monitor.IsEntered(_writeLock)) throw new InvalidOperationException("An exclusive lock cannot be taken unless a write lock is already held.");
            return _readExclusiveLock.TryEnterWriteLock(_acquireTimeout);
        }

        public void ReleaseExclusiveLock()
        {
            _readExclusiveLock.ExitWriteLock();
        }

        public bool TryAcquireReadLock()
        {
            return _readExclusiveLock.TryEnterReadLock(_acquireTimeout);
        }

        public void ReleaseReadLock()
        {
            _readExclusiveLock.ExitReadLock();
        }
    }
}
