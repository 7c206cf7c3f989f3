/*
 * Lets a transaction tell its owning session that it has ended.
 */
namespace Draritro.Storage.Native;

internal interface IEndTransactionListener
{
    void OnEndTransaction();
}
