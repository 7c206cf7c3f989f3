/*
 * Document with a readable and settable protected flag.
 */
using Seq.Metastore.Documents;

namespace Seq.Data;

interface IProtectableDocument
{
    bool IsProtected { get; set; }
}
