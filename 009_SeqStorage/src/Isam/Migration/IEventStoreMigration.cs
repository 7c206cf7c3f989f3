namespace Seq.Storage.Isam.Migration
{
    public interface IEventStoreMigration
    {
        void Apply(SeqDBSession session);
    }
}
