using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Seq.Engine.Expressions.Runtime;

/// <summary>
/// Functions for working with objects used as run-time representations of expression values.
/// </summary>
internal static class Value
{
	/// <summary>
	/// Obtain a hash code for a runtime value.
	/// </summary>
	/// <param name="value">A runtime value.</param>
	/// <returns>A hash code for the value.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int GetRuntimeHashCode(object? value)
	{
		switch (value)
		{
			case null:
				return 3711; // An arbitrary constant.
			// Elements are hashed in order, so [1,2] and [2,1] generally differ, matching the
			// order-sensitive equality below.
			case object?[] arr0:
			{
				var hash = new System.HashCode();
				hash.Add(90001); // Arbitrary base purely to ensure arrays cannot collide with other types.
				for (var i = 0; i < arr0.Length; ++i)
					hash.Add(GetRuntimeHashCode(arr0[i]));
				return hash.ToHashCode();
			}
			case IReadOnlyDictionary<string, object?> obj0:
			{
				var hash = new System.HashCode();
				hash.Add(1177216); // Arbitrary base purely to ensure objects cannot collide with other types.
				// Entry hashes are combined by addition, so the hash does not depend on the
				// dictionary's enumeration order.
				var entries = 0;
				foreach (var (k, v) in obj0)
				{
					entries = unchecked(entries + System.HashCode.Combine(GetRuntimeHashCode(k), GetRuntimeHashCode(v))); // Keys are never undefined.
				}
				hash.Add(entries);
				return hash.ToHashCode();
			}
			default:
				// This branch is never reached with null, because null is handled by the first
				// case.
				return value.GetHashCode();
		}
	}

	/// <summary>
	/// Check whether two runtime values are equal. This function implements value equality over sequences and structs.
	/// </summary>
	/// <param name="left">A left-hand side operand.</param>
	/// <param name="right">A right-hand side operand.</param>
	/// <returns><c>true</c> if the two values are equal; otherwise, <c>false</c>.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool RuntimeEquals(object? left, object? right)
	{
		if (left is null)
			return right is null;

		// Only the left operand's type chooses the comparison. An array on the left never equals a
		// non-array on the right.
		return left switch
		{
			object?[] arr0 => RuntimeArrayEquals(arr0, right),
			IReadOnlyDictionary<string, object?> obj0 => RuntimeObjectEquals(obj0, right),
			_ => left.Equals(right)
		};
	}

	/// <summary>
	/// Check whether an array-typed runtime value is equal to another. Arrays are compared by value.
	/// </summary>
	/// <param name="arr0">An array-typed value.</param>
	/// <param name="right">A right-hand side operand.</param>
	/// <returns><c>true</c> if the two values are equal; otherwise, <c>false</c>.</returns>
	public static bool RuntimeArrayEquals(object?[] arr0, object? right)
	{
		if (right is not object?[] arr1)
			return false;

		if (arr0.Length != arr1.Length)
			return false;

		for (var i = 0; i < arr0.Length; ++i)
			if (!RuntimeEquals(arr0[i], arr1[i]))
				return false;

		return true;
	}

	/// <summary>
	/// Check whether an object-typed runtime value is equal to another. Objects are compared by value.
	/// </summary>
	/// <param name="obj0">An object-typed value.</param>
	/// <param name="right">A right-hand side operand.</param>
	/// <returns><c>true</c> if the two values are equal; otherwise, <c>false</c>.</returns>
	static bool RuntimeObjectEquals(IReadOnlyDictionary<string, object?> obj0, object? right)
	{
		if (right is not IReadOnlyDictionary<string, object?> obj1)
			return false;

		// Equal counts plus every left key present on the right with an equal value means the key
		// sets are the same.
		if (obj0.Count != obj1.Count)
			return false;

		foreach (var (k, v) in obj0)
		{
			if (!obj1.TryGetValue(k, out var v1) || !RuntimeEquals(v, v1))
				return false;
		}

		return true;
	}
}
