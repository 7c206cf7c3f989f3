using System.Diagnostics.CodeAnalysis;

namespace Flare.Native.Util;

public static class Fixable
{
    /// <remarks>
    /// This method is used for the native layer to convert zero-length arrays otherwise
    /// passed to Flare's P/Invoke layer as <see langword="null"/> pointers into non-empty
    /// instances that can be pinned without changing the interpretation of their data on
    /// the native side.
    /// </remarks>
    public static T[] Array<T>(T[] maybeEmptyArray) where T : struct
    {
        if (maybeEmptyArray == null)
        {
            throw new ArgumentNullException(nameof(maybeEmptyArray));
        }
        else if (maybeEmptyArray.Length != 0)
        {
            return maybeEmptyArray;
        }

        // The surrogate has length 1 and is shared by all callers for each T. Any length sent to
        // native code must come from the original array, and writes into the surrogate are visible
        // to every caller.
        return FixedArraySurrogate<T>.Instance!;
    }

    /// <remarks>
    /// This method returns the given array as is, including zero-length arrays and
    /// <see langword="null"/> references.
    /// </remarks>
    [return: NotNullIfNotNull("maybeNullOrEmptyArray")]
    public static T[]? ArrayOrNull<T>(T[]? maybeNullOrEmptyArray)
    {
        return maybeNullOrEmptyArray;
    }

    /// <remarks>
    /// This method is used for the native layer to convert zero-length spans otherwise
    /// passed to Flare's P/Invoke layer as <c>null</c> pointers into non-empty
    /// instances that can be pinned without changing the interpretation of their data on
    /// the native side.
    /// </remarks>
    public static Span<T> Span<T>(in Span<T> maybeEmptySpan) where T : struct
    {
        if (maybeEmptySpan.Length == 0)
        {
            // An empty span becomes a span over the same shared surrogate, so its Length is 1
            // rather than 0.
            return System.MemoryExtensions.AsSpan(FixedArraySurrogate<T>.Instance);
        }

        return maybeEmptySpan;
    }

    private static class FixedArraySurrogate<T>
    {
        /// <summary>
        /// One element, created once for each closed generic type on first use.
        /// </summary>
        public static readonly T[] Instance = new T[1];
    }
}
