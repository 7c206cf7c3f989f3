/*
 * Collects puts and removes inside one native write and ends it with Commit or Abort, both of
 * which close the handle so further calls throw ObjectDisposedException; Dispose aborts a write
 * that was never completed.
 */
using System.Text;
using Flare.Ffi;
using Flare.Ffi.Result;
using Flare.Util;

namespace Flare;

public sealed class Writer : IDisposable {

    /// <summary>
    /// The source name must be non-empty; the method returns the key the native put reports, not
    /// the one passed in.
    /// </summary>
    public unsafe Key Put(string source, Key key, System.Span<byte> value) {
        if (string.IsNullOrEmpty(source)) { throw new ArgumentNullException(nameof(source)); }
        EnsureOpen();

        var utf8 = Encoding.UTF8.GetBytes(source);

        fixed(byte* sourcePointer = Fixable.Array(utf8)) {
            fixed(byte* valuePointer = Fixable.Span(in value)) {
                Bindings.WritePut(_handle, (IntPtr) sourcePointer, (nuint) utf8.Length, key, (IntPtr) valuePointer, (nuint) value.Length, out var key1, NonSuccessResultHandling.Throw());
                return key1;
            }
        }
    }

    public unsafe void Remove(string source, Key key) {
        if (string.IsNullOrEmpty(source)) { throw new ArgumentNullException(nameof(source)); }
        EnsureOpen();

        var utf8 = Encoding.UTF8.GetBytes(source);
        fixed(byte* sourcePointer = Fixable.Array(utf8)) { Bindings.WriteRemove(_handle, (IntPtr) sourcePointer, (nuint) utf8.Length, key, NonSuccessResultHandling.Throw()); }
    }

    public void Commit() {
        EnsureOpen();
        // The flag is set before the native call, so if commit throws, Dispose does not try to
        // abort as well.
        _isComplete = true;
        Bindings.WriteCommit(_handle, NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    public void Abort() {
        EnsureOpen();
        _isComplete = true;
        Bindings.WriteAbort(_handle, NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    public void Dispose() {
        if (!_isComplete) { Abort(); }
        _handle.Close();
    }

    internal Writer(WriterHandle handle) {
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    private void EnsureOpen() {
        if (_handle.IsClosed) {
            throw new ObjectDisposedException(nameof(Writer), $"The writer has been disposed.");
        }
    }

    private readonly WriterHandle _handle;
    private bool _isComplete;
}
