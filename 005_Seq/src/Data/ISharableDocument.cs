/*
 * Document whose nullable owner id can be read and set.
 */
using Seq.Metastore.Documents;

namespace Seq.Data;

interface ISharableDocument
{
    string? OwnerId { get; set; }
}
