using System;

namespace Seq.Engine.Indexes;

/// <summary>
/// Determines how index members will be encoded.
/// </summary>
public enum IndexEncoding
{
    [Obsolete("Should not currently be needed or used; the correct encoding for a predicate index is `True`.")]
    Boolean,
    True,
    NZHex32Murmur3,
    Murmur3,
    NZHex32Murmur3Members
}
