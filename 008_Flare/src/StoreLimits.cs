/*
 * Sequential layout keeps the fields in declared order, so the struct can be passed to native code
 * as-is.
 */
using System.Runtime.InteropServices;

namespace Flare;

/// <summary>
/// Resource limits for a <see cref="FlareStore"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct StoreLimits
{
    public ulong WorkingSetLimitBytes;
    /// <summary>
    /// Marshalled as a single byte instead of the default four-byte BOOL.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool DeprioritizeQueryWorkers;
    public uint QueryThreadPoolSize;
    public uint QueryThreadWorkingSetLimitBytes;
    public uint ConcurrentQueryLimit;
    public ulong MetricsIngestionWindowMilliseconds;
}
