/*
 * Moves a legacy ESENT metastore file named default.draritro into a native document store.
 * CanMigrateLegacy reports true only when that file exists and the destination holds no documents.
 * Migrate defragments the file with esentutl, opens it, and copies every document plus the
 * migration state inside one destination transaction. The emptiness check is repeated immediately
 * before the copy.
 */
using Seq.Metastore.Native;
using Seq.Engine.Internal.OS;
using Serilog;
using Seq.Migration.Documents.Esent;
using Seq.Migration.Documents;

namespace Seq.Migration
{
    public class LegacyDocumentStoreMigrator
    {
        /// <summary>
        /// Determines whether there is a previous document store and there is none in the destination.
        /// </summary>
        public static bool CanMigrateLegacy(string documentsPath, NativeDocumentStore dest)
        {
            // A missing legacy file returns false without opening a destination session.
            if (!PreviousDocumentStoreExists(documentsPath))
                return false;
            
            using var s = dest.BeginSession();

            var docs = s.UnsafeEnumerate<object>();
            
            // Any stops at the first document, so a non-empty store is detected without reading it
            // all.
            return !docs.Any();
        }
        
        static bool PreviousDocumentStoreExists(string documentsPath)
        {
            return File.Exists(Path.Combine(documentsPath, "default.draritro"));
        }
        
        /// <summary>
        /// Performs migration from ESENT into the new document store on disk.
        /// </summary>
        public static void  Migrate(string documentsPath, NativeDocumentStore dest)
        {
            var esentPath =  Path.Combine(documentsPath, "default.draritro");
            
            Log.Information("Migrating from existing ESENT metastore at {LegacyPath}", esentPath);
                    
            // esentutl /d defragments default.draritro in place, run from the documents directory so
            // the relative name resolves.
            var chunk = CaptiveProcess.Run(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"esentutl.exe"), 
                "/d default.draritro",
                out var stdout, 
                out var stderr,
                documentsPath);

            // Any nonzero exit code aborts before the legacy file is opened, with both output
            // streams logged.
            if (chunk is not 0)
            {
                Log.Error("ESENT defragmentation failed with exit code {ExitCode}; output: {Stdout}{Stderr}", chunk, stdout, stderr);
                        
                throw new Exception("Metastore migration failed.");
            }

            // The store is opened only after defragmentation has finished with the file.
            using var src = new EsentDocumentStore(esentPath);
                    
            Migrate(src, dest);
                    
            Log.Information("Migration from ESENT metastore is complete");
        }

        static void Migrate(ILegacyDocumentStore source, NativeDocumentStore dest)
        {
            using var s = dest.BeginSession();

            var docs = s.UnsafeEnumerate<object>();
            
            // Importing into a populated store is refused, so existing documents are never mixed
            // with legacy ones.
            if (docs.Any())
                throw new  Exception("The metastore to migrate into already has documents in it.");

            using var tx = s.BeginTransaction();

            foreach (var (key, value) in source.ExportAll())
                s.Import(key, value);
            
            // The migration state is stored after all documents, in the same transaction.
            s.Store(source.ExportMigrationState());
            
            // Commit is reached only after every import and the state store succeed.
            tx.Commit();
        }
    }
}
