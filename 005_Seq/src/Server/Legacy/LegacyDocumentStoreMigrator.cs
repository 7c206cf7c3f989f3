/*
 * Checks whether a legacy data file exists at the given path and, if so, opens it. It then passes
 * LegacyKeyValueStore.Migrate a callback that imports the documents it receives into the Draritro
 * store, inside one session, and logs how many there were. If the file is missing, nothing
 * happens.
 */
using System.IO;
using Draritro;
using Seq.Storage.Isam;
using Seq.Storage.Legacy;
using Serilog;

namespace Seq.Server.Legacy
{
    static class LegacyDocumentStoreMigrator
    {
        static readonly ILogger _log = Log.ForContext(typeof(LegacyDocumentStoreMigrator));

        public static void Migrate(string legacyDataPath, DraritroDB draritro)
        {
            if (File.Exists(legacyDataPath))
            {
                // The legacy database is disposed when Migrate returns.
                using (var legacyDB = new SeqDB(legacyDataPath, "Seq", false))
                {
                    LegacyKeyValueStore.Migrate(legacyDB, docs =>
                    {
                        _log.Information("Moving existing documents to the Draritro document store...");

                        var count = 0;

                        using (var session = draritro.BeginSession(false, "legacy document import"))
                        {
                            foreach (var doc in docs)
                            {
                                // Each document is imported under its legacy key.
                                session.Import(doc.Key, doc.Value);
                                ++count;
                            }
                        }

                        _log.Information("{DocumentCount} documents moved. A series of migrations will now be re-run ensuring consistency.", count);
                    });
                }
            }
        }
    }
}
