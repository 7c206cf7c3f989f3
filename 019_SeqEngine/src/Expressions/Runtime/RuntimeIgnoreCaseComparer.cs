/*
 * Compares runtime values so that two strings match ordinally regardless of case, while every
 * other pairing, including a string against a non-string, falls back to Value's runtime equality
 * and hashing.
 */
using System;
using System.Collections.Generic;

namespace Seq.Engine.Expressions.Runtime;

/// <summary>
/// Functions for runtime comparisons of values.
/// </summary>
internal sealed class RuntimeIgnoreCaseComparer : IEqualityComparer<object>
{
	readonly StringComparer _stringComparer = StringComparer.OrdinalIgnoreCase;

	public bool Equals(object? x, object? y)
		=> x is string xs && y is string ys ? _stringComparer.Equals(xs, ys) : Value.RuntimeEquals(x, y);

	public int GetHashCode(object? obj)
		=> obj is string s ? _stringComparer.GetHashCode(s) : Value.GetRuntimeHashCode(obj);
}
