/*
 * Adds a create helper to the document session that gives a new document its id and stores it.
 */
using System;
using Draritro;
using Seq.Server.Data.Signals;
using Seq.Server.Data.ValueTypes;

namespace Seq.Server.Data
{
    internal static class KeyValueStoreExtensions
    {
        public static TDocument Create<TDocument>(this DocumentSession kvs, TDocument document) where TDocument : Document
        {
            // Refuses a document that already has an id, so it is not stored twice under two ids.
            if (document.Id != null) throw new ArgumentException("Document already has id " + document.Id);
            document.Id = kvs.NewId<TDocument>();
            kvs.Store(document);
            return document;
        }
    }
}
