/*
 * Adds a Create helper to DocumentSession that assigns a fresh id to a new document and stores it,
 * rejecting documents that already have an id.
 */
using System;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Data;

internal static class KeyValueStoreExtensions
{
    public static TDocument Create<TDocument>(this DocumentSession kvs, TDocument document) where TDocument : Document
    {
        if (document.Id != null)
            throw new ArgumentException($"Document already has id `{document.Id}`.");
        document.Id = kvs.NewId<TDocument>();
        kvs.Store(document);
        return document;
    }
}
