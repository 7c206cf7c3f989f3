/*
 * Defines the base of a document store: migrations arrive as lazy migration and metadata pairs or
 * as a MigrationList, and sessions begin with or without a tag, each overload forwarding to its
 * partner. Migration state can be exported and imported.
 */
using Draritro.Migration;
using System;
using System.Collections.Generic;

namespace Draritro
{
    /// <summary>
    /// Stores written against either form of Migrate and BeginSession override one of each pair;
    /// the other form calls it.
    /// </summary>
    public abstract class DocumentStore : IDocumentStore, IDisposable
    {
        public virtual void Migrate(IEnumerable<Lazy<IMigration, MigrationMetadata>> migrations)
        {
            Migrate(new MigrationList(migrations));
        }

        public virtual void Migrate(MigrationList migrations)
        {
            // The cast selects the other overload; without it the call would bind back to this
            // method.
            Migrate((IEnumerable<Lazy<IMigration, MigrationMetadata>>)migrations);
        }

        public virtual DocumentSession BeginSession()
        {
            // Passing null selects the tagged overload, which receives a null tag.
            return BeginSession(null);
        }

        public virtual DocumentSession BeginSession(string? tag = null)
        {
            // The tag is dropped when forwarding.
            return BeginSession();
        }

        public abstract MigrationState ExportMigrationState();

        public virtual bool CanImportMigrationState => true;

        public abstract void ImportMigrationState(MigrationState migrationState);

        public abstract void Dispose();
    }
}
