/*
 * Replaces the random IndexId of stored @TraceId and @EventType expression indexes with one
 * derived from a hash. The same built-in index then gets the same id in every store, and running
 * it again changes nothing. Any other expression is skipped.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Flare;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;

namespace Seq.Data.Storage.Migrations;

/// <summary>
///     Assigns deterministic <see cref="Guid" /> identifiers to existing built-in expression indexes.
/// </summary>
[Migration(20240407, "Assign ids to expression indexes")]
class AssignExpressionIndexIds : IMigration
{
    public void Apply(DocumentSession session)
    {
        // There's a fixed number of built-in indexes, let's make this migration stateless. Future migrations can
        // manipulate it further if so desired.
        Dictionary<string, (string expressionNative, string indexKindLiteral, string indexEncodingLiteral)> pairs = new()
        {
            ["@TraceId"] = ("@tr", "hashmap4", "nzhex32murmur3"),
            ["@EventType"] = ("coalesce(@i,0)", "hashmap4", "murmur3")
        };

        foreach (var field in session.LoadAll<ExpressionIndex>())
        {
            if (pairs.TryGetValue(field.Expression, out var stuff))
            {
                var (expressionNative, indexKindLiteral, indexEncodingLiteral) = stuff;
                field.IndexId = ComputeIndexId(expressionNative, indexKindLiteral, indexEncodingLiteral).AsGuid();
                session.Store(field);
            }
        }
    }

    private static Key ComputeIndexId(string nativeExpression, string indexKindLiteral, string indexEncodingLiteral)
    {
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false));

        writer.Write(nativeExpression);
        writer.Write('\n');
        writer.Write(indexKindLiteral);
        writer.Write('\n');
        writer.Write(indexEncodingLiteral);

        // Flushing and rewinding are needed so that MD5 reads every written byte from the start.
        writer.Flush();
        stream.Seek(0, SeekOrigin.Begin);

        var hash = MD5.HashData(stream);
        // MD5 always yields 16 bytes, so this read cannot fail.
        if (!BinaryPrimitives.TryReadUInt128LittleEndian(hash.AsSpan(), out var unsigned))
        {
            throw new UnreachableException();
        }

        return new Key(unsigned);
    }
}
