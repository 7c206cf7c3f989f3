using System;

namespace Seq.Diagnostics.Otlp;

/// <summary>
/// Classifies a configured OTLP protocol name. Accepted values are <c>grpc</c> and
/// <c>http/protobuf</c>, compared after trimming and lowercasing.
/// </summary>
static class OtlpProtocolName
{
    public const string Grpc = "grpc";
    public const string HttpProtobuf = "http/protobuf";

    /// <summary>
    /// Tries to parse a configured protocol value. <c>true</c> with <c>protocolName</c>
    /// non-null for recognized values; <c>true</c> with <c>protocolName</c> null when the
    /// caller should fall back to a default; <c>false</c> for unrecognized values.
    /// </summary>
    public static bool TryParse(string? configuredValue, out string? protocolName)
    {
        // Whitespace-only input trims to "" and so shares the fallback branch with null. " GRPC "
        // becomes "grpc".
        switch (configuredValue?.Trim().ToLowerInvariant())
        {
            case Grpc:
                // Returns the constant rather than the input, so callers can compare against Grpc
                // and HttpProtobuf.
                protocolName = Grpc;
                return true;
            case HttpProtobuf:
                protocolName = HttpProtobuf;
                return true;
            case "":
            case null:
                protocolName = null;
                return true;
            default:
                protocolName = null;
                return false;
        }
    }
}
