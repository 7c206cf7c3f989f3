/*
 * Names bit masks over a span flags integer: the low eight bits, then two single higher bits.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace OpenTelemetry.Proto.Trace.V1 {

  public enum SpanFlags {
    [pbr::OriginalName("SPAN_FLAGS_DO_NOT_USE")] DoNotUse = 0,
    /// <summary>
    /// 255 keeps bits 0 through 7; for 0x301 it yields 1.
    /// </summary>
    [pbr::OriginalName("SPAN_FLAGS_TRACE_FLAGS_MASK")] TraceFlagsMask = 255,
    [pbr::OriginalName("SPAN_FLAGS_CONTEXT_HAS_IS_REMOTE_MASK")] ContextHasIsRemoteMask = 256,
    /// <summary>
    /// 512 is bit 9, separate from bit 8 above, so each can be tested on its own.
    /// </summary>
    [pbr::OriginalName("SPAN_FLAGS_CONTEXT_IS_REMOTE_MASK")] ContextIsRemoteMask = 512,
  }

}

#endregion Designer generated code
