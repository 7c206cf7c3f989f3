/*
 * Stored document holding an optional key of the last event read.
 */
using System;

namespace Seq.Server.Data.Documents.Shared
{
    public class Bookmark : Document
    {
        public Guid? LastReadEventKey { get; set; }
    }
}
