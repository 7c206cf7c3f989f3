using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Flare.Expressions.Runtime;

/// <summary>
/// Functions for working with objects used as run-time representations of expression values.
/// </summary>
internal static class Value
{
    /// <summary>
    /// A hash code agreeing with <see cref="RuntimeEquals"/>: arrays and objects hash by their
    /// contents, in order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetRuntimeHashCode(object? value)
    {
        switch (value)
        {
            case null:
                return 3711;
            case object?[] arr0:
            {
                var hash = new System.HashCode();
                hash.Add(90001);
                for (var i = 0; i < arr0.Length; ++i)
                    hash.Add(GetRuntimeHashCode(arr0[i]));
                return hash.ToHashCode();
            }
            case IReadOnlyDictionary<string, object?> obj0:
            {
                var hash = new System.HashCode();
                hash.Add(1177216);
                // Entry hashes are combined by addition, so the hash does not depend on the
                // dictionary's enumeration order.
                var entries = 0;
                foreach (var (k, v) in obj0)
                {
                    entries = unchecked(entries + System.HashCode.Combine(GetRuntimeHashCode(k), GetRuntimeHashCode(v)));
                }
                hash.Add(entries);
                return hash.ToHashCode();
            }
            default:
                return value.GetHashCode();
        }
    }

    /// <summary>
    /// Value equality of runtime values, over arrays and objects as well as scalars. Only the left
    /// operand's type chooses the comparison.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool RuntimeEquals(this object? left, object? right)
    {
        if (left is null)
            return right is null;

        return left switch
        {
            object?[] arr0 => RuntimeArrayEquals(arr0, right),
            IReadOnlyDictionary<string, object?> obj0 => RuntimeObjectEquals(obj0, right),
            _ => left.Equals(right)
        };
    }

    static bool RuntimeArrayEquals(object?[] arr0, object? right)
    {
        if (right is not object?[] arr1 || arr0.Length != arr1.Length)
            return false;

        for (var i = 0; i < arr0.Length; ++i)
            if (!RuntimeEquals(arr0[i], arr1[i]))
                return false;

        return true;
    }

    static bool RuntimeObjectEquals(IReadOnlyDictionary<string, object?> obj0, object? right)
    {
        if (right is not IReadOnlyDictionary<string, object?> obj1 || obj0.Count != obj1.Count)
            return false;

        foreach (var (k, v) in obj0)
            if (!obj1.TryGetValue(k, out var v1) || !RuntimeEquals(v, v1))
                return false;

        return true;
    }
}
