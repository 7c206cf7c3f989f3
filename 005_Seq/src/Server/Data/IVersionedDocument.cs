/*
 * A document with a settable integer version number.
 */
namespace Seq.Server.Data
{
    interface IVersionedDocument
    {
        int Version { get; set; }
    }
}
