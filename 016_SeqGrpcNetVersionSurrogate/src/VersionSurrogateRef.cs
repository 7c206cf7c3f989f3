/*
 * Exposes one static Apply method, which allocates an object and passes it to GC.KeepAlive.
 */
using System;

namespace Seq.GrpcNetVersionSurrogate;

public static class VersionSurrogateRef
{
    public static void Apply()
    {
        GC.KeepAlive(new object());
    }
}
