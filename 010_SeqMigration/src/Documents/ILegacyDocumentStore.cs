/*
 * Contract for a disposable legacy store that can dump every key/document pair and its migration
 * state.
 */
using System.Collections.Generic;
using Seq.Metastore.Migration;

namespace Seq.Migration.Documents;

public interface ILegacyDocumentStore:IDisposable
{
    IEnumerable<KeyValuePair<string, string>> ExportAll();

    MigrationState ExportMigrationState();
}
