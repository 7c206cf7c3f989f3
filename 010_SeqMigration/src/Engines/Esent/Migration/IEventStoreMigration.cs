using Seq.Migration.Engines.Esent.Data;

namespace Seq.Migration.Engines.Esent.Migration {
    /// <summary>
    /// One step that changes the stored layout, applied through an open database session.
    /// </summary>
    internal interface IEventStoreMigration {
        void Apply(EsentDBSession session);
    }
}
