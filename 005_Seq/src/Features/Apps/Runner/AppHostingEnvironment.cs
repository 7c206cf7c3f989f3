/*
 * Immutable set of four strings: storage path, package binary path, base URI and instance name.
 * The constructor stores them as given, without checks.
 */
namespace Seq.Features.Apps.Runner;

class AppHostingEnvironment
{
    public string StoragePath { get; }
    public string PackageBinaryPath { get; }
    public string BaseUri { get; }
    public string SeqInstanceName { get; }

    public AppHostingEnvironment(
        string storagePath,
        string packageBinaryPath,
        string baseUri,
        string seqInstanceName)
    {
        StoragePath = storagePath;
        PackageBinaryPath = packageBinaryPath;
        BaseUri = baseUri;
        SeqInstanceName = seqInstanceName;
    }
}
