/*
 * Declares the managed entry points into the native flarec library and wraps each export in a
 * public static method that forwards its arguments unchanged. Every wrapper passes the returned
 * FlareResult through HandleNonSuccessWith, using the handling mode the caller picks, which
 * defaults to Throw. Native objects follow begin, step and finish sequences. A begin call hands
 * back a typed handle through an out parameter, step calls take that typed handle, and the end,
 * close and release calls take a raw nint instead. Text and buffers cross the boundary as
 * caller-owned pointer and length pairs.
 */
using System.Runtime.InteropServices;

using static Flare.Native.Ffi.Result;

namespace Flare.Native.Ffi;

/// <summary>
/// Each extern below pairs with one public wrapper of the same shape. The extern stays private so
/// managed code reaches the native side only through the wrappers and their result handling.
/// </summary>
internal static class Bindings
{
    /// <summary>
    /// Shared by every DllImport in this class and in the nested Test class, so all bindings
    /// resolve against the same module. The path names a file inside a Native subfolder rather than
    /// a bare library name.
    /// </summary>
    private const string NativeLib = "Native\\flarec.dll";

    /// <summary>
    /// ExactSpelling stops the runtime from probing for A or W suffixed names, so each method name
    /// must match the native export exactly. Cdecl must match the native calling convention, or the
    /// stack is left unbalanced after each call.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_last_result(nint messageBuf, nuint messageBufLen, out nuint actualMessageLen, out FlareResult lastResult);

    /// <summary>
    /// The FlareResult this returns is the outcome of the fetch itself, while lastResult carries
    /// the stored code being asked about. The caller owns messageBuf and states its capacity in
    /// messageBufLen. The native side reports the message length separately through
    /// actualMessageLen.
    /// </summary>
    public static FlareResult LastResult(nint messageBuf, nuint messageBufLen, out nuint actualMessageLen, out FlareResult lastResult, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_last_result(messageBuf, messageBufLen, out actualMessageLen, out lastResult).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_init(nint logPath, nuint logPathLen);

    /// <summary>
    /// logPath is a pointer plus a length, not a managed string. The caller must keep that memory
    /// valid and unmoved for the duration of the call.
    /// </summary>
    public static FlareResult Init(nint logPath, nuint logPathLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_init(logPath, logPathLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// U1 marshals enableCaching as a single byte. Without it, the default P/Invoke bool marshaling
    /// would pass a four-byte Win32 BOOL and misalign what the native side reads.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_open(nint path, nuint pathLen, [MarshalAs(UnmanagedType.U1)] bool enableCaching, out StoreHandle store);

    /// <summary>
    /// On success the native side fills store, and later store, read, write, query, index and
    /// delete calls take that handle.
    /// </summary>
    public static FlareResult StoreOpen(nint path, nuint pathLen, bool enableCaching, out StoreHandle store, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_open(path, pathLen, enableCaching, out store).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Each text or key argument is a pointer followed by its length, and the pairs are positional.
    /// Reordering any parameter here without changing the native export would make the native side
    /// read one field as another.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_open_clustered(nint path, nuint pathLen, [MarshalAs(UnmanagedType.U1)] bool enableCaching, nint nodeName, nuint nodeNameLen, NodeRole initialRole, nint listenEndpoint, nuint listenEndpointLen, nint listenPfxPath, nuint listenPfxPathLen, nint listenPfxPassword, nuint listenPfxPasswordLen, nint nextPeerEndpoint, nuint nextPeerEndpointLen, nint authenticationKey, nuint authenticationKeyLen, out StoreHandle store);

    /// <summary>
    /// The wrapper repeats the extern's parameter order exactly. initialRole is a NodeRole value
    /// passed by value, so its underlying size must match the native enum.
    /// </summary>
    public static FlareResult StoreOpenClustered(nint path, nuint pathLen, bool enableCaching, nint nodeName, nuint nodeNameLen, NodeRole initialRole, nint listenEndpoint, nuint listenEndpointLen, nint listenPfxPath, nuint listenPfxPathLen, nint listenPfxPassword, nuint listenPfxPasswordLen, nint nextPeerEndpoint, nuint nextPeerEndpointLen, nint authenticationKey, nuint authenticationKeyLen, out StoreHandle store, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_open_clustered(path, pathLen, enableCaching, nodeName, nodeNameLen, initialRole, listenEndpoint, listenEndpointLen, listenPfxPath, listenPfxPathLen, listenPfxPassword, listenPfxPasswordLen, nextPeerEndpoint, nextPeerEndpointLen, authenticationKey, authenticationKeyLen, out store).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// The three role-changing calls below take only the store handle and return nothing beyond the
    /// FlareResult.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_promote(StoreHandle store);

    public static FlareResult StorePromote(StoreHandle store, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_promote(store).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_make_read_only(StoreHandle store);

    public static FlareResult StoreMakeReadOnly(StoreHandle store, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_make_read_only(store).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_relinquish_leadership(StoreHandle store);

    public static FlareResult StoreRelinquishLeadership(StoreHandle store, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_relinquish_leadership(store).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// isLeading is a one-byte out bool for the same reason as enableCaching. The cancel handle
    /// comes from CancellationTokenCreate.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_try_accept_leadership(StoreHandle store, CancellationTokenHandle cancel, [MarshalAs(UnmanagedType.U1)] out bool isLeading);

    /// <summary>
    /// Two separate outcomes come back here. The FlareResult reports whether the call itself
    /// succeeded, and isLeading reports whether leadership was taken.
    /// </summary>
    public static FlareResult StoreTryAcceptLeadership(StoreHandle store, CancellationTokenHandle cancel, out bool isLeading, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_try_accept_leadership(store, cancel, out isLeading).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Takes the raw nint value rather than a StoreHandle. Closing therefore works on the
    /// underlying pointer itself, unlike every other store call here, which takes the typed handle.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_store_close(nint store);

    public static FlareResult StoreClose(nint store, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_store_close(store).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Starts a write sequence. The WriterHandle returned here is what WritePut, WriteCommit and
    /// WriteAbort take, and WriteEnd later receives its raw value.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_write_begin(StoreHandle store, out WriterHandle writer);

    public static FlareResult WriteBegin(StoreHandle store, out WriterHandle writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_write_begin(store, out writer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Key is passed by value, so its managed layout must match what the native side expects. value
    /// and valueLen describe a caller-owned buffer that only needs to stay valid for this call.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_write_put(WriterHandle writer, Key timestamp, nint value, nuint valueLen);

    public static FlareResult WritePut(WriterHandle writer, Key timestamp, nint value, nuint valueLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_write_put(writer, timestamp, value, valueLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Commit and abort both take the typed writer handle. Either one is followed by WriteEnd,
    /// which takes the raw pointer.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_write_commit(WriterHandle writer);

    public static FlareResult WriteCommit(WriterHandle writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_write_commit(writer).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_write_abort(WriterHandle writer);

    public static FlareResult WriteAbort(WriterHandle writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_write_abort(writer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// The writer argument is a raw nint, following the same end-call pattern as StoreClose.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_write_end(nint writer);

    public static FlareResult WriteEnd(nint writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_write_end(writer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// range is passed as a raw pointer, not a marshaled structure, so the caller lays it out and
    /// keeps it alive during the call. ordering is an Ordering value passed by value.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_read_begin(StoreHandle store, nint range, Ordering ordering, out ReaderHandle reader);

    public static FlareResult ReadBegin(StoreHandle store, nint range, Ordering ordering, out ReaderHandle reader, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_read_begin(store, range, ordering, out reader).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Each call yields one entry. The key comes out directly, and the value is copied into the
    /// caller's buffer, while actualValueLen reports the value's length independently of
    /// valueBufLen.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_read_next(ReaderHandle reader, out Key key, nint valueBuf, nuint valueBufLen, out nuint actualValueLen);

    public static FlareResult ReadNext(ReaderHandle reader, out Key key, nint valueBuf, nuint valueBufLen, out nuint actualValueLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_read_next(reader, out key, valueBuf, valueBufLen, out actualValueLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Finishes a read sequence using the raw pointer of the ReaderHandle returned by ReadBegin.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_read_end(nint reader);

    public static FlareResult ReadEnd(nint reader, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_read_end(reader).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// query is a caller-built pointer. The cancellation handle lets another thread stop the query
    /// through CancellationTokenCancel on the same token.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_query_begin(StoreHandle store, nint query, CancellationTokenHandle cancel, out CursorHandle cursor);

    public static FlareResult QueryBegin(StoreHandle store, nint query, CancellationTokenHandle cancel, out CursorHandle cursor, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_query_begin(store, query, cancel, out cursor).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Same buffer contract as ReadNext. A row is written into rowBuf up to rowBufLen, and
    /// actualRowLen reports its real length.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_query_next(CursorHandle cursor, out Key key, nint rowBuf, nuint rowBufLen, out nuint actualRowLen);

    public static FlareResult QueryNext(CursorHandle cursor, out Key key, nint rowBuf, nuint rowBufLen, out nuint actualRowLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_query_next(cursor, out key, rowBuf, rowBufLen, out actualRowLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Ending a query also returns its FlareQueryStatistics through an out parameter. The
    /// statistics are therefore available only from this closing call.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_query_end(nint cursor, out FlareQueryStatistics statistics);

    public static FlareResult QueryEnd(nint cursor, out FlareQueryStatistics statistics, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_query_end(cursor, out statistics).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// indexIds points to an array of ids, and indexIdsLen gives its element count. The native side
    /// reads it only during this call.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_index_begin(StoreHandle store, nint indexIds, nuint indexIdsLen, out IndexerHandle indexer);

    public static FlareResult IndexBegin(StoreHandle store, nint indexIds, nuint indexIdsLen, out IndexerHandle indexer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_index_begin(store, indexIds, indexIdsLen, out indexer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// A single step both hands in results and fetches the next item. currentHits and
    /// currentHitsLen describe the hits for the item most recently returned, and nextKey and the
    /// value buffer receive the following one.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_index_next(IndexerHandle indexer, nint currentHits, nuint currentHitsLen, out Key nextKey, nint nextValueBuf, nuint nextValueBufLen, out nuint actualNextValueLen);

    public static FlareResult IndexNext(IndexerHandle indexer, nint currentHits, nuint currentHitsLen, out Key nextKey, nint nextValueBuf, nuint nextValueBufLen, out nuint actualNextValueLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_index_next(indexer, currentHits, currentHitsLen, out nextKey, nextValueBuf, nextValueBufLen, out actualNextValueLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Commit and abort take the typed indexer handle, and IndexEnd takes the raw pointer
    /// afterwards.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_index_commit(IndexerHandle indexer);

    public static FlareResult IndexCommit(IndexerHandle indexer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_index_commit(indexer).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_index_abort(IndexerHandle indexer);

    public static FlareResult IndexAbort(IndexerHandle indexer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_index_abort(indexer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Raw nint, as with the other end calls.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_index_end(nint indexer);

    public static FlareResult IndexEnd(nint indexer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_index_end(indexer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Opens a deleter over the range pointed to by range. DeleteNext then steps through it item by
    /// item.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_delete_begin(StoreHandle store, nint range, out DeleterHandle deleter);

    public static FlareResult DeleteBegin(StoreHandle store, nint range, out DeleterHandle deleter, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_delete_begin(store, range, out deleter).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// In addition to the deleter, returns bookmark together with a one-byte flag. bookmarkHasValue
    /// states whether bookmark holds a value, because the Key type has no null form across this
    /// boundary.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_delete_begin_incremental(StoreHandle store, nint range, out DeleterHandle deleter, out Key bookmark, [MarshalAs(UnmanagedType.U1)] out bool bookmarkHasValue);

    public static FlareResult DeleteBeginIncremental(StoreHandle store, nint range, out DeleterHandle deleter, out Key bookmark, out bool bookmarkHasValue, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_delete_begin_incremental(store, range, out deleter, out bookmark, out bookmarkHasValue).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// deleteCurrent decides the fate of the item most recently returned, and the same call yields
    /// the next key and value into the caller's buffer. It is marshaled as one byte, like the other
    /// bools here.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_delete_next(DeleterHandle deleter, [MarshalAs(UnmanagedType.U1)] bool deleteCurrent, out Key nextKey, nint nextValueBuf, nuint nextValueBufLen, out nuint actualNextValueLen);

    public static FlareResult DeleteNext(DeleterHandle deleter, bool deleteCurrent, out Key nextKey, nint nextValueBuf, nuint nextValueBufLen, out nuint actualNextValueLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_delete_next(deleter, deleteCurrent, out nextKey, nextValueBuf, nextValueBufLen, out actualNextValueLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// The deleter can finish in two ways: DeleteComplete or DeleteAbandon. Both take the typed
    /// handle, and DeleteEnd follows with the raw pointer.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_delete_complete(DeleterHandle deleter);

    public static FlareResult DeleteComplete(DeleterHandle deleter, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_delete_complete(deleter).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_delete_abandon(DeleterHandle deleter);

    public static FlareResult DeleteAbandon(DeleterHandle deleter, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_delete_abandon(deleter).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Raw nint, matching the end pattern shared by the writer, reader, cursor and indexer.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_delete_end(nint deleter);

    public static FlareResult DeleteEnd(nint deleter, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_delete_end(deleter).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// A single call over a range pointer, with no handle or step sequence, unlike the delete
    /// calls.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_truncate(StoreHandle store, nint range);

    public static FlareResult Truncate(StoreHandle store, nint range, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_truncate(store, range).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Creates the token consumed by StoreTryAcceptLeadership and QueryBegin.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_cancellationtoken_create(out CancellationTokenHandle token);

    public static FlareResult CancellationTokenCreate(out CancellationTokenHandle token, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_cancellationtoken_create(out token).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Signals the token through its typed handle. Any native call holding the same token observes
    /// the cancellation.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_cancellationtoken_cancel(CancellationTokenHandle token);

    public static FlareResult CancellationTokenCancel(CancellationTokenHandle token, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_cancellationtoken_cancel(token).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Release takes the raw pointer, mirroring the close and end calls for the other native
    /// objects.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_cancellationtoken_release(nint token);

    public static FlareResult CancellationTokenRelease(nint token, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_cancellationtoken_release(token).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// namePtr and nameLen describe the collection name as a pointer plus length.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_create_document_collection_if_not_exists(StoreHandle handle, nint namePtr, nuint nameLen);

    /// <summary>
    /// Unlike its neighbours, this wrapper returns void and discards the FlareResult after
    /// HandleNonSuccessWith. The caller therefore sees only whatever HandleNonSuccessWith does with
    /// a non-success result.
    /// </summary>
    public static void CreateDocumentCollectionIfNotExists(StoreHandle handle, nint namePtr, nuint nameLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_create_document_collection_if_not_exists(handle, namePtr, nameLen).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Opens a writer on the named collection, and DocumentCollectionSet, Delete, Commit and Abort
    /// then take that writer.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_document_collection_write_begin(StoreHandle handle, nint collectionNamePtr, nuint collectionNameLen, out DocumentCollectionWriterHandle writer);

    /// <summary>
    /// Also returns void, so a non-success result reaches the caller only through
    /// HandleNonSuccessWith, and the writer out parameter is all the caller gets back.
    /// </summary>
    public static void DocumentCollectionWriteBegin(StoreHandle handle, nint collectionNamePtr, nuint collectionNameLen, out DocumentCollectionWriterHandle writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_document_collection_write_begin(handle, collectionNamePtr, collectionNameLen, out writer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Takes the raw nint, like the other end calls, while abort, set, delete and commit take the
    /// typed writer handle.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_document_collection_write_end(nint writer);

    public static FlareResult DocumentCollectionWriteEnd(nint documentCollectionWriter, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_document_collection_write_end(documentCollectionWriter).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_document_collection_write_abort(DocumentCollectionWriterHandle writer);

    public static FlareResult DocumentCollectionWriteAbort(DocumentCollectionWriterHandle writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_document_collection_write_abort(writer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// key is passed by value, and value and valueLen describe a caller-owned buffer read during
    /// this call.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_document_collection_write_set(DocumentCollectionWriterHandle writer, Key key, nint value, nuint valueLen);

    public static FlareResult DocumentCollectionSet(DocumentCollectionWriterHandle writer, Key key, nint value, nuint valueLen, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_document_collection_write_set(writer, key, value, valueLen).HandleNonSuccessWith(nonSuccessResultHandling);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_document_collection_write_commit(DocumentCollectionWriterHandle writer);

    public static FlareResult DocumentCollectionCommit(DocumentCollectionWriterHandle writer, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_document_collection_write_commit(writer).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Deletion needs only the key, with no value buffer.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern FlareResult flare_document_collection_write_delete(DocumentCollectionWriterHandle writer, Key key);

    public static FlareResult DocumentCollectionDelete(DocumentCollectionWriterHandle writer, Key key, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
        => flare_document_collection_write_delete(writer, key).HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Native test exports, bound to the same library path and routed through the same
    /// HandleNonSuccessWith path as the production bindings.
    /// </summary>
    internal static class Test
    {
        /// <summary>
        /// The exports named ok, error and panic each take no arguments. Their results exercise how
        /// HandleNonSuccessWith treats each kind of FlareResult.
        /// </summary>
        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern FlareResult flare_test_ok();

        public static FlareResult Ok(NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
            => flare_test_ok().HandleNonSuccessWith(nonSuccessResultHandling);

        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern FlareResult flare_test_error();

        public static FlareResult Error(NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
            => flare_test_error().HandleNonSuccessWith(nonSuccessResultHandling);

        /// <summary>
        /// Still returns a FlareResult like the others, so the wrapper treats a panic exactly as it
        /// treats any other returned code.
        /// </summary>
        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern FlareResult flare_test_panic();

        public static FlareResult Panic(NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
            => flare_test_panic().HandleNonSuccessWith(nonSuccessResultHandling);

        /// <summary>
        /// The handle comes back as a bare nint with no typed wrapper. Pairing it with
        /// DropThreadBound is therefore entirely up to the caller.
        /// </summary>
        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern FlareResult flare_test_alloc_thread_bound(out nint handle);

        public static FlareResult AllocThreadBound(out nint handle, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
            => flare_test_alloc_thread_bound(out handle).HandleNonSuccessWith(nonSuccessResultHandling);

        /// <summary>
        /// Takes the raw value returned by AllocThreadBound. The names suggest a check against the
        /// calling thread, but what the native side enforces is not shown here.
        /// </summary>
        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern FlareResult flare_test_access_thread_bound(nint handle);

        public static FlareResult AccessThreadBound(nint handle, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
            => flare_test_access_thread_bound(handle).HandleNonSuccessWith(nonSuccessResultHandling);

        /// <summary>
        /// Drops the object behind the raw handle, the counterpart of AllocThreadBound.
        /// </summary>
        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern FlareResult flare_test_drop_thread_bound(nint handle);

        public static FlareResult DropThreadBound(nint handle, NonSuccessResultHandling nonSuccessResultHandling = NonSuccessResultHandling.Throw)
            => flare_test_drop_thread_bound(handle).HandleNonSuccessWith(nonSuccessResultHandling);
    }
}
