/*
 * Holds a fixed table that pairs meter names with lists of attribute keys, for callers that read
 * All.
 */
using System.Collections.Generic;

namespace Seq.Diagnostics.Metrics;

static class DotnetMeters
{
    /// <summary>
    /// Each entry is a meter name with the attribute keys given as its include list. The Serilog
    /// entry's list is empty, and callers see the entries in this order.
    /// </summary>
    public static IReadOnlyList<(string MeterName, string[] AttributeIncludeList)> All { get; } =
    [
        ("System.Runtime", ["cpu.mode", "error.type", "gc.heap.generation"]),
        ("System.Net.Http", ["error.type", "http.connection.state", "http.request.method", "http.response.status_code", "network.protocol.version", "server.address"]),
        ("Microsoft.AspNetCore.Hosting", ["error.type", "http.request.method", "http.response.status_code", "http.route", "network.protocol.version", "rpc.grpc.status_code"]),
        ("Microsoft.AspNetCore.Server.Kestrel", ["error.type", "network.protocol.version"]),
        ("Microsoft.AspNetCore.RateLimiting", ["aspnetcore.rate_limiting.policy", "aspnetcore.rate_limiting.result"]),
        ("Serilog", []),
    ];
}
