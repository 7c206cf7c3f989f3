/*
 * Derives every data location from one storage root by plain path joins; nothing is created or
 * checked on disk.
 */
using System.IO;

namespace Seq.Cli.Features;

/// <summary>
/// Where each kind of data is kept under an instance's storage root.
/// </summary>
class StorageLayout
{
    public StorageLayout(string storageRootPath)
    {
        StorageRootPath = storageRootPath;
    }

    public string StorageRootPath { get; }
    /// <summary>
    /// With a root of `/data` this is `/data/Seq.json`; each path is computed again on every read,
    /// so all of them follow the single root.
    /// </summary>
    public string ConfigFilePath => Path.Combine(StorageRootPath, "Seq.json");
    public string NodeStateFilePath => Path.Combine(StorageRootPath, "Node.json");
    public string SecretsPath => Path.Combine(StorageRootPath, "Secrets");
    public string AppDataPath => Path.Combine(StorageRootPath, "AppData");
    public string PackagesPath => Path.Combine(StorageRootPath, "Packages");
    public string BackupsPath => Path.Combine(StorageRootPath, "Backups");
    public string DefaultCertificatesPath => Path.Combine(StorageRootPath, "Certificates");
    public string DocumentsPath => Path.Combine(StorageRootPath, "Documents");
    public string StreamRootPath => Path.Combine(StorageRootPath, "Stream");
    /// <summary>
    /// The only nested path here: with a root of `/data` it is `/data/Stream/Data`.
    /// </summary>
    public string StreamPath => Path.Combine(StreamRootPath, "Data");
}
