/*
 * A document exposing a read-only title that may be null.
 */
namespace Seq.Server.Data
{
    interface ITitledDocument
    {
        string? Title { get; }
    }
}
