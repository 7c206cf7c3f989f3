/*
 * Document exposing an optional, read-only title.
 */
using Seq.Metastore.Documents;

namespace Seq.Data;

interface ITitledDocument
{
    string? Title { get; }
}
