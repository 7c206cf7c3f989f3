/*
 * Opens a native store, either standalone or clustered, and hands out the objects that work on it:
 * cursors for queries, prepared predicates and writers. Strings are encoded to UTF-8 and pinned,
 * with their lengths passed separately, before each native call, and every operation first checks
 * that the store handle is still open. Disposing closes the handle, after which those calls throw
 * ObjectDisposedException.
 */
using System.Text;
using Flare.Ffi;
using Flare.Ffi.Result;
using Flare.Util;

namespace Flare;

public sealed class Store : IDisposable {
    public static Store OpenStandalone(string path, StoreLimits limits = default(StoreLimits)) {
        if (path == null) { throw new ArgumentNullException(nameof(path)); }
        var pathUtf8 = Encoding.UTF8.GetBytes(path);
        unsafe {
            fixed(byte* pathPtr = Fixable.Array(pathUtf8)) {
                // The limits struct is passed by the address of the local parameter copy; the
                // default value is used when the caller supplies none.
                Bindings.StoreOpen((IntPtr) pathPtr, (nuint) pathUtf8.Length, (IntPtr) (&limits), out var handle, NonSuccessResultHandling.Throw());
                return new Store(handle, path);
            }
        }
    }
    
    public static Store OpenClustered(string path, string listenEndpoint, string listenPfxPath, string listenPfxPassword, byte[] authenticationKey, StoreLimits limits = default(StoreLimits), UInt64 leaderWorkerIdleSleepMs = 0) {
        if (path == null) { throw new ArgumentNullException(nameof(path)); }
        if (authenticationKey == null) { throw new ArgumentNullException(nameof(authenticationKey)); }
        if (listenEndpoint == null) { throw new ArgumentNullException(nameof(listenEndpoint)); }
        // A missing certificate path or password is turned into an empty string so it can still be
        // encoded and pinned, reaching the native call with zero length.
        if (listenPfxPath == null) { listenPfxPath = ""; }
        if (listenPfxPassword == null) { listenPfxPassword = ""; }

        var pathUtf8 = Encoding.UTF8.GetBytes(path);
        var listenEndpointUtf8 = Encoding.UTF8.GetBytes(listenEndpoint);
        var listenPfxPathUtf8 = Encoding.UTF8.GetBytes(listenPfxPath);
        var listenPfxPasswordUtf8 = Encoding.UTF8.GetBytes(listenPfxPassword);

        unsafe {
            fixed(byte* pathPtr = Fixable.Array(pathUtf8)) {
                fixed(byte* listenEndpointPtr = Fixable.Array(listenEndpointUtf8)) {
                    fixed(byte* listenPfxPathPtr = Fixable.Array(listenPfxPathUtf8)) {
                        fixed(byte* listenPfxPasswordPtr = Fixable.Array(listenPfxPasswordUtf8)) {
                            fixed(byte* authenticationKeyPtr = Fixable.Array(authenticationKey)) {
                                // All five buffers stay pinned by the nested fixed blocks until
                                // the native call returns; the path is kept on the Store for the
                                // disposed-store message.
                                Bindings.StoreOpenClustered((IntPtr) pathPtr, (nuint) pathUtf8.Length, (IntPtr) (&limits), leaderWorkerIdleSleepMs, (IntPtr) listenEndpointPtr, (nuint) listenEndpointUtf8.Length, (IntPtr) listenPfxPathPtr, (nuint) listenPfxPathUtf8.Length, (IntPtr) listenPfxPasswordPtr, (nuint) listenPfxPasswordUtf8.Length, (IntPtr) authenticationKeyPtr, (nuint) authenticationKey.Length, out var handle, NonSuccessResultHandling.Throw());
                                return new Store(handle, path);
                            }
                        }
                    }
                }
            }
        }
    }

    public unsafe Cursor BeginQuery(System.Span<byte> text, NativeCancellationToken cancel)
    {
        // The token is checked before the open check, so a null token throws ArgumentNullException
        // even on a disposed store.
        if (cancel == null) { throw new ArgumentNullException(nameof(cancel)); }
        EnsureOpen();

        fixed(byte* input = Fixable.Span(in text)) {
            Bindings.QueryBegin(_handle, (IntPtr) input, (nuint) text.Length, cancel.Handle, out var cursor, NonSuccessResultHandling.Throw());
            return new Cursor(cursor);
        }
    }

    /// <summary>
    /// Encodes the text as UTF-8 and calls the span overload; a null text throws from the encoder.
    /// </summary>
    public Cursor BeginQuery(string text, NativeCancellationToken cancel) { return BeginQuery(Encoding.UTF8.GetBytes(text), cancel); }

    public unsafe PreparedPredicate CreatePredicate(System.Span<byte> text) {
        EnsureOpen();

        fixed(byte* input = Fixable.Span(in text)) {
            Bindings.PredicateCreate(_handle, (IntPtr) input, (nuint) text.Length, out var handle, NonSuccessResultHandling.Throw());
            return new PreparedPredicate(handle);
        }
    }
    
    public PreparedPredicate CreatePredicate(string text) { return CreatePredicate(Encoding.UTF8.GetBytes(text)); }

    /// <summary>
    /// Each call starts a separate native write; the returned Writer is ended by Commit or Abort,
    /// and disposing it uncompleted aborts.
    /// </summary>
    public Writer BeginWrite() {
        EnsureOpen();
        Bindings.WriteBegin(_handle, out var writer, NonSuccessResultHandling.Throw());
        return new Writer(writer);
    }

    public void Dispose() { _handle.Close(); }
    
    private Store(StoreHandle handle, string path) {
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    private void EnsureOpen() {
        if (_handle.IsClosed) {
            throw new ObjectDisposedException(nameof(Store), $"The store at `{_path}` has been disposed.");
        }
    }

    private readonly StoreHandle _handle;
    private readonly string _path;
}
