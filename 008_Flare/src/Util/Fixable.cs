/*
 * Pinning helpers: a fixed statement on an empty array or span yields a null pointer, so empty
 * inputs are swapped for a shared one-element array per type, giving a valid address while callers
 * pass the original zero length.
 */
namespace Flare.Util;

public static class Fixable {
    public static T[] Array<T>(T[] maybeEmptyArray) where T : struct {
        if (maybeEmptyArray == null) { throw new ArgumentNullException(nameof(maybeEmptyArray)); }
        return maybeEmptyArray.Length == 0 ? FixedArraySurrogate<T>.Instance : maybeEmptyArray;
    }

    public static T[]? ArrayOrNull<T>(T[]? maybeNullOrEmptyArray) {
        // Returns its argument unchanged, null or empty included.
        return maybeNullOrEmptyArray;
    }

    public static System.Span<T> Span<T>(in System.Span<T> maybeEmptySpan) where T : struct {
        return maybeEmptySpan.Length == 0 ? FixedArraySurrogate<T>.Instance.AsSpan() : maybeEmptySpan;
    }

    private static class FixedArraySurrogate<T> {
        public static readonly T[] Instance = new T[1];
    }
}
