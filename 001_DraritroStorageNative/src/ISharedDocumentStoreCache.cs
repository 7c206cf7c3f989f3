/*
 * Holds the current cache snapshot and the write lock that guards replacing it.
 */
namespace Draritro.Storage.Native;

internal interface ISharedDocumentStoreCache
{
    RecordCache Current { get; }
    int EnterWriteLock();
    void Update(RecordCache updated);
    void ExitWriteLock();
}
