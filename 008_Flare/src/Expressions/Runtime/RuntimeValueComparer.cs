using System;
using System.Collections.Generic;

namespace Flare.Expressions.Runtime;

/// <summary>
/// Runtime value equality for maps and sets; arrays and objects compare by their contents.
/// </summary>
internal sealed class RuntimeValueComparer : IEqualityComparer<object>
{
    public static IEqualityComparer<object> Default { get; } = new RuntimeValueComparer();

    /// <summary>
    /// As <see cref="Default"/>, but two strings compare ignoring case.
    /// </summary>
    public static IEqualityComparer<object> IgnoreCase { get; } = new IgnoreCaseComparer();

    bool IEqualityComparer<object>.Equals(object? x, object? y) => Value.RuntimeEquals(x, y);

    public int GetHashCode(object? obj) => Value.GetRuntimeHashCode(obj);

    sealed class IgnoreCaseComparer : IEqualityComparer<object>
    {
        readonly StringComparer _stringComparer = StringComparer.OrdinalIgnoreCase;

        public new bool Equals(object? x, object? y) =>
            x is string xs && y is string ys ? _stringComparer.Equals(xs, ys) : Value.RuntimeEquals(x, y);

        public int GetHashCode(object? obj) =>
            obj is string s ? _stringComparer.GetHashCode(s) : Value.GetRuntimeHashCode(obj);
    }
}
