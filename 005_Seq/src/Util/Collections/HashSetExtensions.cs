/*
 * Returns the elements of one set that are not in another as a new set, leaving both inputs
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seq.Util.Collections;

static class HashSetExtensions
{
    public static HashSet<T> Subtract<T>(this HashSet<T> from, HashSet<T> other)
        where T : notnull
    {
        var copy = new HashSet<T>(from);
        copy.ExceptWith(other);
        return copy;
    }
}
