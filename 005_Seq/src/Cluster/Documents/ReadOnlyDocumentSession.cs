/*
 * Wraps a document session so that reads pass through to the inner session, while storing,
 * removing and importing all throw InvalidOperationException with one shared message.
 * ReplicatedDocumentStore hands this wrapper out on follower nodes. Disposing the wrapper disposes
 * the wrapped session, so the wrapper owns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Cluster.Documents;

sealed class ReadOnlyDocumentSession(DocumentSession inner) : DocumentSession
{
    internal const string ReadOnlyErrorMessage = "The metadata store is read-only.";

    public override void Store(IIdentifiable document)
    {
        throw new InvalidOperationException(ReadOnlyErrorMessage);
    }

    public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
    {
        return inner.TryLoad(id, out document);
    }
    
    public override IEnumerable<TDocument> LoadAll<TDocument>()
    {
        return inner.LoadAll<TDocument>();
    }

    public override bool Remove<TDocument>(string id)
    {
        throw new InvalidOperationException(ReadOnlyErrorMessage);
    }

    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
    {
        return inner.UnsafeEnumerate<TDocument>();
    }

    public override void Import(string id, string json)
    {
        throw new InvalidOperationException(ReadOnlyErrorMessage);
    }

    public override void Dispose()
    {
        inner.Dispose();
    }
}
