/*
 * Checks that the app package store, given a local folder feed, picks the highest of several
 * package versions, installs it with its library folder and icon, and reports an update when asked
 * about an older version. Each test writes minimal NuGet packages into a temporary folder, and
 * Dispose deletes that folder recursively.
 */
using System.IO.Packaging;
using Seq.Data.Feeds;
using Seq.Features.Encryption;
using Seq.Features.Installation;

namespace Seq.Tests.Features;

public sealed class AppPackageStoreTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("seq-apps-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Builds an Open Packaging Conventions archive holding only a nuspec with id, version and
    /// icon, plus a one-byte assembly under lib/net10.0. That is enough for the store to read the
    /// package metadata and find a binaries folder.
    /// </summary>
    static void WritePackage(string path, string packageId, string version)
    {
        using var package = Package.Open(path, FileMode.Create);
        var nuspec = package.CreatePart(new Uri($"/{packageId}.nuspec", UriKind.Relative), "application/xml");
        using (var writer = new StreamWriter(nuspec.GetStream()))
            writer.Write($"<package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\"><metadata><id>{packageId}</id><version>{version}</version><icon>icon.png</icon></metadata></package>");
        var binary = package.CreatePart(new Uri($"/lib/net10.0/{packageId}.dll", UriKind.Relative), "application/octet-stream");
        using (var stream = binary.GetStream())
            stream.WriteByte(42);
    }

    [Fact]
    public async Task InstallsTheLatestVersionFromALocalFeedFolder()
    {
        var feedPath = Directory.CreateDirectory(Path.Combine(_root, "feed")).FullName;
        WritePackage(Path.Combine(feedPath, "Seq.App.Sample.1.2.0.nupkg"), "Seq.App.Sample", "1.2.0");
        // The prerelease 1.10.0-pre must win over 1.9.3 and 1.2.0, so versions are compared part
        // by part as numbers rather than as text, and a prerelease is not skipped.
        WritePackage(Path.Combine(feedPath, "Seq.App.Sample.1.10.0-pre.nupkg"), "Seq.App.Sample", "1.10.0-pre");
        WritePackage(Path.Combine(feedPath, "Seq.App.Sample.1.9.3.nupkg"), "Seq.App.Sample", "1.9.3");

        var store = new AppPackageStore(Path.Combine(_root, "packages"), new SecretKeyEncryption(SecretKeyEncryption.GenerateKey()));
        var feed = new NuGetFeed("local", feedPath) { Id = "feed-local" };

        var installed = await store.GetOrInstallAsync(feed, "Seq.App.Sample");

        Assert.Equal("1.10.0-pre", installed.Version);
        // BinaryPath is the lib/net10.0 folder inside the install path, where the one-byte dll was
        // extracted.
        Assert.Equal(Path.Combine(installed.Path, "lib", "net10.0"), installed.BinaryPath);
        Assert.True(File.Exists(Path.Combine(installed.BinaryPath!, "Seq.App.Sample.dll")));
        Assert.Equal("icon.png", installed.Icon);

        // Asking with 1.9.3 as the current version yields 1.10.0-pre as the newer version.
        var update = await store.TryGetUpdateAsync(feed, "Seq.App.Sample", "1.9.3");
        Assert.True(update.IsUpdateAvailable(out var newVersion));
        Assert.Equal("1.10.0-pre", newVersion);
    }
}
