/*
 * Contract for a migration step that is applied to an event store through a database session.
 */
namespace Seq.Storage.Isam.Migration {
    public interface IEventStoreMigration {
        void Apply(SeqDBSession session);
    }
}
