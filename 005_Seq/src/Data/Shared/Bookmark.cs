/*
 * Defines a stored document holding an optional key of the last-read event.
 */
using System;

namespace Seq.Data.Shared;

public class Bookmark : Document
{
    public Guid? LastReadEventKey { get; set; }
}
