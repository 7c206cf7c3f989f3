/*
 * A stored document recording the key of the last event read, which stays null until set.
 */
using Draritro.Documents;

namespace Seq.Server.Data.Shared;

public class Bookmark : Document
{
    public Guid? LastReadEventKey { get; set; }
}
