/*
 * Wraps a native predicate made by Store.CreatePredicate and tests byte values against it, either
 * together with a key or with the value alone, returning the boolean the native call reports.
 */
using Flare.Ffi;
using Flare.Ffi.Result;
using Flare.Util;

namespace Flare;

public sealed class PreparedPredicate : IDisposable {
    public void Close()
    {
        EnsureOpen();
        _handle.Close();
    }

    public void Dispose()
    {
        _handle.Dispose();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public unsafe bool Test(Key key, System.Span<byte> value)
    {
        EnsureOpen();

        // Fixable.Span gives an empty value a real address to pin while the length passed stays
        // zero, so the native side always receives a non-null pointer.
        fixed(byte* pointer = Fixable.Span(in value)) {
            Bindings.PredicateTest(_handle, key, (IntPtr) pointer, (nuint) value.Length, out var result, NonSuccessResultHandling.Throw());
            return result;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public unsafe bool Test(System.Span<byte> value)
    {
        EnsureOpen();

        fixed(byte* pointer = Fixable.Span(in value)) {
            // Same as the keyed test but through the anonymous native call, which takes no key.
            Bindings.PredicateTestAnonymous(_handle, (IntPtr) pointer, (nuint) value.Length, out var result, NonSuccessResultHandling.Throw());
            return result;
        }
    }

    internal PreparedPredicate(PreparedPredicateHandle handle)
    {
        _handle = handle;
    }

    private void EnsureOpen() {
        if (_handle.IsClosed) {
            throw new ObjectDisposedException(nameof(PreparedPredicate), $"The cursor has been disposed.");
        }
    }

    private readonly PreparedPredicateHandle _handle;
}
