/*
 * Contract for a document store that applies migrations, each supplied as a Lazy paired with
 * metadata, and opens sessions.
 */
using Draritro.Migration;
using System;
using System.Collections.Generic;

namespace Draritro
{
    public interface IDocumentStore
    {
        void Migrate(IEnumerable<Lazy<IMigration, MigrationMetadata>> migrations);
        DocumentSession BeginSession(string tag = null);
    }
}
