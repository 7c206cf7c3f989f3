/*
 * Holds the values of one group's key so that keys can be compared by value. Equality compares the
 * arrays position by position through Value.RuntimeEquals. The hash adds the array length to the
 * runtime hash code of each value.
 */
#nullable enable

using System;
using System.Runtime.CompilerServices;
using Flare.Expressions.Runtime;

namespace Flare.Queries.Executor;

readonly struct GroupKey : IEquatable<GroupKey> {
    readonly object?[]? _groupKeyValues;

    public static readonly GroupKey Empty = new GroupKey(Array.Empty<object?>());

    public GroupKey(object?[]? groupKeyValues) {
        _groupKeyValues = groupKeyValues;
    }

    public object?[]? AsValues() {
        return _groupKeyValues;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool Equals(GroupKey other) {
        // A null array equals only another null array, so Empty, whose array has zero length, does
        // not equal a null key.
        if (_groupKeyValues == null)
            return other._groupKeyValues == null;

        if (other._groupKeyValues == null)
            return false;

        if (other._groupKeyValues.Length != _groupKeyValues.Length)
            return false;

        for (var i = 0; i < _groupKeyValues.Length; i++) {
            var ourValue = _groupKeyValues[i];
            var theirValue = other._groupKeyValues[i];

            if (!Value.RuntimeEquals(ourValue, theirValue))
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj) {
        if (obj is GroupKey gk)
            return Equals(gk);

        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override int GetHashCode() {
        if (_groupKeyValues == null)
            return 0;

        // Summing makes the hash ignore value order: keys [a, b] and [b, a] get the same hash, but
        // Equals compares by position and still tells them apart. Empty hashes to 0, the same as a
        // null key.
        var hash = _groupKeyValues.Length;
        for (var i = 0; i < _groupKeyValues.Length; i++)
            hash += Value.GetRuntimeHashCode(_groupKeyValues[i]);

        return hash;
    }
}
