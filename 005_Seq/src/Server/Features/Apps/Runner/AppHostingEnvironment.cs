/*
 * Immutable paths, base URI and instance name for a hosted app, set once through the primary
 * constructor.
 */
namespace Seq.Server.Features.Apps.Runner;

class AppHostingEnvironment(string storagePath, string packageBinaryPath, string baseUri, string seqInstanceName)
{
    public string StoragePath { get; } = storagePath;
    public string PackageBinaryPath { get; } = packageBinaryPath;
    public string BaseUri  { get; } = baseUri;
    public string SeqInstanceName  { get; } = seqInstanceName; 
}
