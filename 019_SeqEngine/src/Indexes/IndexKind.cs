/*
 * Kinds of index structure: Bitmap, Hashmap4 or BTree4.
 */
namespace Seq.Engine.Indexes;

public enum IndexKind
{
    Bitmap,
    Hashmap4,
    BTree4
}
