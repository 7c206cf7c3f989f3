/*
 * Holds a group's key values as an array and compares keys by value: two keys are equal when their
 * arrays have the same length and each position matches under Value.RuntimeEquals. The default
 * struct has a null array. It equals only another default key, and AsValues throws on it.
 */
using System;
using System.Runtime.CompilerServices;

using Seq.Engine.Expressions.Runtime;

namespace Seq.Engine.Queries.Executor;

/// <summary>
/// Represents a non-mutable series of values used to uniquely identify a group.
/// </summary>
readonly struct GroupKey : IEquatable<GroupKey>
{
    public static readonly GroupKey Empty = new(Array.Empty<object>());

    readonly object[] _groupKeyValues;

    /// <summary>
    /// WARNING: It is unsafe to expose <paramref name="groupKeyValues"/> to anyone else without ensuring they are treated as 
    /// read-only.
    /// </summary>
    public GroupKey(object[] groupKeyValues)
    {
        _groupKeyValues = groupKeyValues;
    }

    public object[] AsValues() => _groupKeyValues ?? throw new InvalidOperationException("Group key is `default`.");

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool Equals(GroupKey other)
    {
        // A default key never equals Empty, even though both hash to 0.
        if (_groupKeyValues == null)
            return other._groupKeyValues == null;

        if (other._groupKeyValues == null)
            return false;

        if (other._groupKeyValues.Length != _groupKeyValues.Length)
            return false;

        for (var i = 0; i < _groupKeyValues.Length; i++)
        {
            var thisValue = _groupKeyValues[i];
            var otherValue = other._groupKeyValues[i];

            if (!Value.RuntimeEquals(thisValue, otherValue))
                return false;
        }

        return true;
    }

    public override bool Equals(object obj) => obj is GroupKey key && Equals(key);

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override int GetHashCode()
    {
        if (_groupKeyValues == null)
            return 0;

        // Starts from the length and adds each element's hash. Addition ignores position, so keys
        // holding the same values in another order collide and are told apart by Equals. Example:
        // values a and b give 2 + h(a) + h(b).
        var hashCode = _groupKeyValues.Length;

        for (var i = 0; i < _groupKeyValues.Length; i++)
            hashCode += Value.GetRuntimeHashCode(_groupKeyValues[i]);

        return hashCode;
    }
}
