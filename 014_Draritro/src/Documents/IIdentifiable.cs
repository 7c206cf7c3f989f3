/*
 * Gives a document a nullable id under which sessions store it.
 */
namespace Draritro.Documents
{
    public interface IIdentifiable
    {
        string? Id { get; }
    }
}
