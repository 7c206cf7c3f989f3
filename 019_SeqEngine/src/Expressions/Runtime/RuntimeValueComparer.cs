using System.Collections.Generic;

namespace Seq.Engine.Expressions.Runtime;

/// <summary>
/// Functions for runtime comparisons of values.
/// </summary>
internal sealed class RuntimeValueComparer : IEqualityComparer<object>
{
	/// <summary>
	/// A comparer suitable for calculating value hash codes in maps and sets.
	/// </summary>
	public static IEqualityComparer<object> Default { get; } = new RuntimeValueComparer();

	/// <summary>
	/// A comparer suitable for value hash codes in maps and sets with case-insensitive string comparison.
	/// </summary>
	public static IEqualityComparer<object> IgnoreCase { get; } = new RuntimeIgnoreCaseComparer();

	/// <summary>
	/// Arrays and objects are compared by their contents. The hash agrees with this because
	/// Value.GetRuntimeHashCode hashes contents too.
	/// </summary>
	bool IEqualityComparer<object>.Equals(object? x, object? y)
		=> Value.RuntimeEquals(x, y);

	public int GetHashCode(object? obj)
		=> Value.GetRuntimeHashCode(obj);
}
