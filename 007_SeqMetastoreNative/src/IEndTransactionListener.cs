/*
 * Lets a transaction tell the session that owns it that it has ended.
 */
namespace Seq.Metastore.Native;

interface IEndTransactionListener
{
    void OnEndTransaction();
}
