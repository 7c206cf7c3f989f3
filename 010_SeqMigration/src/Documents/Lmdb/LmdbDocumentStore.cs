/*
 * Reads documents and migration state from an LMDB environment. NoSubDir makes the path name the
 * data file itself, and if Open fails the environment is disposed before the exception propagates.
 * Each export runs its own read-only transaction on the default unnamed database and walks it with
 * a cursor, decoding keys and values as UTF-8.
 */
using System;
using System.Collections.Generic;
using Flare.Storage.Lmdb;
using LightningDB;
using Seq.Metastore.Migration;
using Seq.Metastore.Serialization;

namespace Seq.Migration.Documents.Lmdb;

public sealed class LmdbDocumentStore:ILegacyDocumentStore
{
    readonly LightningEnvironment _env;

    public LmdbDocumentStore(string path, long mapSizeBytes)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // The map size must be positive. It bounds how large the mapped environment may be.
        if (mapSizeBytes <= 0) throw new ArgumentOutOfRangeException(nameof(mapSizeBytes));

        var full = Path.GetFullPath(path);

        _env = new LightningEnvironment(full)
        {
            MapSize = mapSizeBytes
        };

        try
        {
            // NoThreadLocalStorage ties read slots to the transaction object rather than the
            // thread, which suits an iterator that may resume on another thread.
            _env.Open(EnvironmentOpenFlags.NoSubDir | EnvironmentOpenFlags.NoThreadLocalStorage);
        }
        catch
        {
            _env.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _env.Dispose();
    }
    
    public IEnumerable<KeyValuePair<string, string>> ExportAll()
    {
        using var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly);
        using var db = tx.OpenDatabase();
        using var cur = tx.CreateCursor(db);

        // An empty database yields nothing.
        if (!cur.MoveToFirst())
            yield break;

        // First row.
        var kvZ = cur.Current;
        var k = DocumentEncoding.Decode(kvZ.Key);
        var v = DocumentEncoding.Decode(kvZ.Value);
        yield return new KeyValuePair<string, string>(k, v);

        // Remaining rows.
        while (cur.MoveNext())
        {
            var kv = cur.Current;
            k = DocumentEncoding.Decode(kv.Key);
            v = DocumentEncoding.Decode(kv.Value);
            yield return new KeyValuePair<string, string>(k, v);
        }
    }

    public MigrationState ExportMigrationState()
    {
        using var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly);
        using var db = tx.OpenDatabase();
        using var cur = tx.CreateCursor(db);

        // MoveTo seeks the exact key. If the key is absent, an empty state is returned.
        if (!cur.MoveTo(DocumentEncoding.Encode("migration-state")))
            return new MigrationState();

        var kv = cur.Current;
        
        // The value holds the state as serialized document text.
        return DocumentSerializer.Deserialize<MigrationState>(DocumentEncoding.Decode(kv.Value));
    }
}
