/*
 * Combinable flags for Stream, Series or both; ChannelSubscription filters events by them.
 */
using System;

namespace Seq.Engine;

[Flags]
public enum StorageSchema
{
    None   = 0,
    Stream = 1,
    Series = 2,
    All    = Stream | Series
}
