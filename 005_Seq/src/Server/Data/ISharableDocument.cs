/*
 * A document with a settable owner id, which may be null.
 */
namespace Seq.Server.Data
{
    interface ISharableDocument
    {
        string? OwnerId { get; set; }
    }
}
