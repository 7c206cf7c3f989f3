/*
 * A document that has a settable protected flag.
 */
namespace Seq.Server.Data
{
    interface IProtectableDocument
    {
        bool IsProtected { get; set; }
    }
}
