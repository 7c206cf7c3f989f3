/*
 * Declares a store exposing a current RecordCache, with write-lock and update methods.
 */
namespace Draritro.Storage.Native;

internal interface ISharedDocumentStore
{
    RecordCache Current { get; }

    int EnterWriteLock();
    void Update(RecordCache updated);
    void ExitWriteLock();
}
