/*
 * A migration applies its changes through the document session it is given.
 */
namespace Draritro.Migration
{
    public interface IMigration
    {
        void Apply(DocumentSession session);
    }
}
