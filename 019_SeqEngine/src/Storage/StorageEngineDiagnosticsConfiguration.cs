/*
 * Settings passed to Flare.Diagnostics.Initialize whenever a StorageEngine opens.
 */
namespace Seq.Engine.Storage;

public readonly record struct StorageEngineDiagnosticsConfiguration(
    string? OtlpEndpoint,
    string? OtlpProtocol,
    string? OtlpHeaders,
    string? OtlpResourceAttributes,
    bool SelfToStderr);
