/*
 * Shared current cache, which a writer replaces while it holds an exclusive write lock.
 */
namespace Seq.Metastore.Native;

interface ISharedDocumentStoreCache
{
    RecordCache Current { get; }
    int EnterWriteLock();
    void Update(RecordCache updated);
    void ExitWriteLock();
}
