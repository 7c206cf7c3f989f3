/*
 * Declares the native flarec entry points and wraps each one in a public method that forwards its
 * arguments unchanged. Every wrapper passes the native FlareResult through HandleNonSuccessWith.
 * That call records panics and, if the caller's handling asks for it, turns failures into
 * exceptions. It still returns the result, so codes such as Done or BufferTooSmall stay visible.
 * Native objects come back as SafeHandle subclasses. The matching release entry points take a raw
 * nint because those handles call them from ReleaseHandle after clearing their own field. Text and
 * byte data cross as a pointer plus a byte length.
 */
using System.Runtime.InteropServices;

namespace Flare.Ffi;

#pragma warning disable SYSLIB1054
/// <summary>
/// The SYSLIB1054 analyzer suggestion to use source-generated LibraryImport is switched off around
/// this class, because these declarations use DllImport.
/// </summary>
internal static class Bindings
{
    /// <summary>
    /// Relative library path shared by every import here, including those in the nested Test class;
    /// moving or renaming the DLL only means changing this constant.
    /// </summary>
    private const string NativeLib = "Native\\flarec.dll";

    /// <summary>
    /// ExactSpelling stops the runtime from probing suffixed name variants, and Cdecl must match
    /// the native exports; both settings repeat on every import. The message goes through a
    /// caller-supplied buffer of messageBufLen bytes, and actualMessageLen reports the message's
    /// length.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_last_result(nint messageBuf, nuint messageBufLen,
        out nuint actualMessageLen, out Result.FlareResult lastResult);

    /// <summary>
    /// The path is a pointer and byte length, and limits is passed as a raw pointer. For the out
    /// StoreHandle the marshaller creates the handle through its parameterless constructor and
    /// stores the returned pointer in it.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_store_open(nint path, nuint pathLen, nint limits,
        out StoreHandle store);

    /// <summary>
    /// Clustered variant of store open. Besides path and limits, it takes a leader worker idle
    /// sleep in milliseconds, a listen endpoint, a PFX certificate path and password, and an
    /// authentication key, each as a pointer and byte length.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_store_open_clustered(nint path, nuint pathLen, nint limits,
        ulong leaderWorkerIdleSleepMs, nint listenEndpoint, nuint listenEndpointLen,
        nint listenPfxPath, nuint listenPfxPathLen, nint listenPfxPassword, nuint listenPfxPasswordLen,
        nint authenticationKey, nuint authenticationKeyLen, out StoreHandle store);

    /// <summary>
    /// Takes a raw pointer, not a StoreHandle, because StoreHandle.ReleaseHandle calls it with the
    /// value it has just cleared from its handle field.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_store_close(nint store);

    /// <summary>
    /// OTLP endpoint, protocol, headers and resource attributes each cross as a pointer and length.
    /// selfToStderr is marshalled as one byte (U1) rather than the default four-byte Win32 BOOL.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_diagnostics_init(nint otlpEndpoint, nuint otlpEndpointLen,
        nint otlpProtocol, nuint otlpProtocolLen, nint otlpHeaders, nuint otlpHeadersLen,
        nint otlpResourceAttributes, nuint otlpResourceAttributesLen,
        [MarshalAs(UnmanagedType.U1)] bool selfToStderr);

    /// <summary>
    /// Passes a wait time in whole seconds to the native flush.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_diagnostics_flush(uint waitSecs);

    /// <summary>
    /// Takes the text of a W3C traceparent value as a pointer and byte length;
    /// flare_diagnostics_traceparent_clear below undoes it.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_diagnostics_traceparent_set(nint traceParent,
        nuint traceParentLen);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_diagnostics_traceparent_clear();

    /// <summary>
    /// The StoreHandle and CancellationTokenHandle go in as SafeHandles, so the marshaller keeps a
    /// reference on each for the duration of the call and neither can be released mid-call. The new
    /// cursor arrives as a CursorHandle.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_query_begin(StoreHandle store, nint text, nuint textLen,
        CancellationTokenHandle cancel, out CursorHandle cursor);
    
    /// <summary>
    /// Yields one row as a pointer and length. Done counts as success in FlareResult, so reaching
    /// the end does not throw; callers recognise the end with IsDone.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_query_next(CursorHandle cursor,
        out nint rowBuf, out nuint rowBufLen);

    /// <summary>
    /// Raw nint form, like the other release entry points, for ending a cursor.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_query_end(nint cursor);


    /// <summary>
    /// The WriterHandle it yields is what the put, remove, commit and abort imports below take.
    /// WriterHandle frees it through flare_write_end.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_write_begin(StoreHandle store, out WriterHandle writer);

    /// <summary>
    /// Source name and value cross as pointer-length pairs, and Key is passed by value. The native
    /// side returns a fullKey through the out parameter.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_write_put(WriterHandle writer,
        nint sourceName, nuint sourceNameLen, Key key,
        nint value, nuint valueLen, out Key fullKey);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_write_remove(WriterHandle writer,
        nint sourceName, nuint sourceNameLen, Key key);

    /// <summary>
    /// Commit and abort both take the live WriterHandle. Freeing the writer is a separate step,
    /// done by flare_write_end when the handle is released.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_write_commit(WriterHandle writer);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_write_abort(WriterHandle writer);

    /// <summary>
    /// Raw-pointer release called from WriterHandle.ReleaseHandle.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_write_end(nint writer);

    /// <summary>
    /// The token comes back as a CancellationTokenHandle, which is the type flare_query_begin
    /// accepts.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_cancellationtoken_create(out CancellationTokenHandle token);

    /// <summary>
    /// An OperationCanceled result, from whichever call reports it, becomes an
    /// OperationCanceledException in EnsureSuccess.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_cancellationtoken_cancel(CancellationTokenHandle token);

    /// <summary>
    /// Raw-pointer release called from CancellationTokenHandle.ReleaseHandle.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_cancellationtoken_release(nint token);

    /// <summary>
    /// Prepares predicate text against a store. The resulting handle is the one the two test
    /// imports below take.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_predicate_create(StoreHandle store, nint text,
        nuint textLen, out PreparedPredicateHandle predicate);

    /// <summary>
    /// isMatch is marshalled as a single byte (U1), as in the anonymous variant below, which takes
    /// a value without a key.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_predicate_test(PreparedPredicateHandle predicate,
        Key key, nint value, nuint valueLen, [MarshalAs(UnmanagedType.U1)] out bool isMatch);

    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_predicate_test_anonymous(PreparedPredicateHandle predicate,
        nint value, nuint valueLen, [MarshalAs(UnmanagedType.U1)] out bool isMatch);

    /// <summary>
    /// Raw-pointer release called from PreparedPredicateHandle.ReleaseHandle.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_predicate_release(nint predicate);

    /// <summary>
    /// Takes only a size-typed limit and no store handle, so the setting is not tied to any open
    /// store.
    /// </summary>
    [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    private static extern Result.FlareResult flare_global_set_expression_nesting_limit(
        nuint expressionNestingLimit);


    /// <summary>
    /// Pattern shared by every wrapper below. Call the import, then HandleNonSuccessWith, which
    /// records a Panic result and logs it if the handling says so. It throws through EnsureSuccess
    /// only if the handling asks, and otherwise returns the same result for the caller to inspect.
    /// Here a caller can compare actualMessageLen with messageBufLen to see whether the message
    /// fit.
    /// </summary>
    public static Result.FlareResult LastResult(nint messageBuf, nuint messageBufLen,
        out nuint actualMessageLen, out Result.FlareResult lastResult,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_last_result(messageBuf, messageBufLen, out actualMessageLen, out lastResult)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// The path pointer must point at live memory for the whole call, since the native side reads
    /// it during the call.
    /// </summary>
    public static Result.FlareResult StoreOpen(nint path, nuint pathLen, nint limits, out StoreHandle store,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_store_open(path, pathLen, limits, out store)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Argument order mirrors flare_store_open_clustered exactly. Most parameters are nint or nuint
    /// pairs, so swapping two of them would still compile; keep each pointer beside its length when
    /// editing.
    /// </summary>
    public static Result.FlareResult StoreOpenClustered(nint path, nuint pathLen, nint limits,
        ulong leaderWorkerIdleSleepMs,
        nint listenEndpoint, nuint listenEndpointLen,
        nint listenPfxPath, nuint listenPfxPathLen, nint listenPfxPassword, nuint listenPfxPasswordLen,
        nint authenticationKey, nuint authenticationKeyLen,
        out StoreHandle store,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_store_open_clustered(path, pathLen, limits, leaderWorkerIdleSleepMs,
                listenEndpoint, listenEndpointLen,
                listenPfxPath, listenPfxPathLen, listenPfxPassword, listenPfxPasswordLen,
                authenticationKey, authenticationKeyLen, out store)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// StoreHandle.ReleaseHandle calls this with the finalizer handling.
    /// </summary>
    public static Result.FlareResult StoreClose(nint store, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_store_close(store)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Forwards the four OTLP text pairs and selfToStderr in declaration order.
    /// </summary>
    public static Result.FlareResult DiagnosticsInit(nint otlpEndpoint, nuint otlpEndpointLen,
        nint otlpProtocol, nuint otlpProtocolLen, nint otlpHeaders, nuint otlpHeadersLen,
        nint otlpResourceAttributes, nuint otlpResourceAttributesLen, bool selfToStderr,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_diagnostics_init(otlpEndpoint, otlpEndpointLen,
                otlpProtocol, otlpProtocolLen, otlpHeaders, otlpHeadersLen,
                otlpResourceAttributes, otlpResourceAttributesLen, selfToStderr)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    public static Result.FlareResult DiagnosticsFlush(uint waitSecs, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_diagnostics_flush(waitSecs)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    public static Result.FlareResult DiagnosticsTraceParentSet(nint traceParent, nuint traceParentLen,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_diagnostics_traceparent_set(traceParent, traceParentLen)
            .HandleNonSuccessWith(nonSuccessResultHandling);


    public static Result.FlareResult DiagnosticsTraceParentClear(Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_diagnostics_traceparent_clear()
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// From here on the CursorHandle out parameter owns the native cursor.
    /// </summary>
    public static Result.FlareResult QueryBegin(StoreHandle store, nint text, nuint textLen,
        CancellationTokenHandle cancel, out CursorHandle cursor,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_query_begin(store, text, textLen, cancel, out cursor)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Called once per row; a Done result marks the end of the rows.
    /// </summary>
    public static Result.FlareResult QueryNext(CursorHandle cursor, out nint rowBuf, out nuint rowBufLen,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_query_next(cursor, out rowBuf, out rowBufLen)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Called from a cursor handle's release path with the cleared raw pointer.
    /// </summary>
    public static Result.FlareResult QueryEnd(nint cursor, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_query_end(cursor)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    public static Result.FlareResult WriteBegin(StoreHandle store, out WriterHandle writer,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_write_begin(store, out writer)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// fullKey is only what the native side wrote back; callers should check the returned result
    /// before trusting it.
    /// </summary>
    public static Result.FlareResult WritePut(WriterHandle writer, nint sourceName, nuint sourceNameLen, Key key,
        nint value, nuint valueLen, out Key fullKey, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_write_put(writer, sourceName, sourceNameLen, key, value, valueLen, out fullKey)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    public static Result.FlareResult WriteRemove(WriterHandle writer, nint sourceName, nuint sourceNameLen,
        Key key, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_write_remove(writer, sourceName, sourceNameLen, key)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// After commit or abort the WriterHandle still has to be released to free the native writer.
    /// </summary>
    public static Result.FlareResult WriteCommit(WriterHandle writer,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_write_commit(writer)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    public static Result.FlareResult WriteAbort(WriterHandle writer,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_write_abort(writer)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// WriterHandle.ReleaseHandle calls this with the finalizer handling.
    /// </summary>
    public static Result.FlareResult WriteEnd(nint writer, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_write_end(writer)
            .HandleNonSuccessWith(nonSuccessResultHandling);


    public static Result.FlareResult CancellationTokenCreate(out CancellationTokenHandle token,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_cancellationtoken_create(out token)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Takes the live handle, so cancelling can happen while a query holds the same token.
    /// </summary>
    public static Result.FlareResult CancellationTokenCancel(CancellationTokenHandle token,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_cancellationtoken_cancel(token)
            .HandleNonSuccessWith(nonSuccessResultHandling);
    
    /// <summary>
    /// CancellationTokenHandle.ReleaseHandle calls this with the finalizer handling.
    /// </summary>
    public static Result.FlareResult CancellationTokenRelease(nint token,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_cancellationtoken_release(token)
            .HandleNonSuccessWith(nonSuccessResultHandling);


    /// <summary>
    /// The returned PreparedPredicateHandle can be tested many times before release.
    /// </summary>
    public static Result.FlareResult PredicateCreate(StoreHandle store, nint text, nuint textLen,
            out PreparedPredicateHandle predicate, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_predicate_create(store, text, textLen, out predicate)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    public static Result.FlareResult PredicateTest(PreparedPredicateHandle predicate, Key key, nint value,
        nuint valueLen, out bool isMatch, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_predicate_test(predicate, key, value, valueLen, out isMatch)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// Same as PredicateTest but with no key argument.
    /// </summary>
    public static Result.FlareResult PredicateTestAnonymous(PreparedPredicateHandle predicate, nint value,
        nuint valueLen, out bool isMatch, Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_predicate_test_anonymous(predicate, value, valueLen, out isMatch)
            .HandleNonSuccessWith(nonSuccessResultHandling);

    /// <summary>
    /// PreparedPredicateHandle.ReleaseHandle calls this with the finalizer handling.
    /// </summary>
    public static Result.FlareResult PredicateRelease(nint predicate,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_predicate_release(predicate)
            .HandleNonSuccessWith(nonSuccessResultHandling);


    public static Result.FlareResult GlobalSetExpressionNestingLimit(nuint expressionNestingLimit,
        Result.NonSuccessResultHandling nonSuccessResultHandling) =>
        flare_global_set_expression_nesting_limit(expressionNestingLimit)
            .HandleNonSuccessWith(nonSuccessResultHandling);


    /// <summary>
    /// Native test hooks loaded from the same library. They return ok, error and panic results and
    /// allocate, use and drop a thread-bound object. The thread-bound object is held as a raw nint
    /// with no SafeHandle, so the caller must drop it explicitly.
    /// </summary>
    internal static class Test
    {
        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result.FlareResult flare_test_ok();

        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result.FlareResult flare_test_error();

        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result.FlareResult flare_test_panic();

        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result.FlareResult flare_test_alloc_thread_bound(out nint handle);

        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result.FlareResult flare_test_access_thread_bound(nint handle);

        [DllImport(NativeLib, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Result.FlareResult flare_test_drop_thread_bound(nint handle);


        /// <summary>
        /// Each hook still goes through HandleNonSuccessWith, so the panic hook exercises panic
        /// recording and logging.
        /// </summary>
        public static Result.FlareResult Ok(Result.NonSuccessResultHandling nonSuccessResultHandling) =>
            flare_test_ok().HandleNonSuccessWith(nonSuccessResultHandling);

        public static Result.FlareResult Error(Result.NonSuccessResultHandling nonSuccessResultHandling) =>
            flare_test_error().HandleNonSuccessWith(nonSuccessResultHandling);

        public static Result.FlareResult Panic(Result.NonSuccessResultHandling nonSuccessResultHandling) =>
            flare_test_panic().HandleNonSuccessWith(nonSuccessResultHandling);

        /// <summary>
        /// The handle is a bare nint; DropThreadBound is the only release for it.
        /// </summary>
        public static Result.FlareResult AllocThreadBound(out nint handle,
            Result.NonSuccessResultHandling nonSuccessResultHandling) =>
            flare_test_alloc_thread_bound(out handle)
                .HandleNonSuccessWith(nonSuccessResultHandling);

        public static Result.FlareResult AccessThreadBound(nint handle,
            Result.NonSuccessResultHandling nonSuccessResultHandling) =>
            flare_test_access_thread_bound(handle)
                .HandleNonSuccessWith(nonSuccessResultHandling);

        public static Result.FlareResult DropThreadBound(nint handle,
            Result.NonSuccessResultHandling nonSuccessResultHandling) =>
            flare_test_drop_thread_bound(handle)
                .HandleNonSuccessWith(nonSuccessResultHandling);
    }
}
#pragma warning restore SYSLIB1054
