/*
 * Works out where an instance keeps its files: a storage root taken from an option or derived from
 * the common application data folder and the instance name, the subfolders and files below it, and
 * an optional legacy data file with its documents path. The option callbacks only record full
 * paths. Every property recomputes from those paths on each read, so an instance name parsed
 * before or after these options is still reflected.
 */
using System;
using System.IO;
using Seq.Cli.Platform;

namespace Seq.Cli.Features
{
    class StoragePathFeature : CommandFeature
    {
        readonly InstanceNameFeature _instanceNameFeature;
        string _setDataPath;
        string _storageRoot;

        public StoragePathFeature(InstanceNameFeature instanceNameFeature)
        {
            if (instanceNameFeature == null) throw new ArgumentNullException("instanceNameFeature");
            _instanceNameFeature = instanceNameFeature;
        }

        public string LegacyDataPath
        {
            get { return IsLegacyDataPathSpecified ? _setDataPath : DefaultLegacyDataPath; }
        }

        public bool IsLegacyDataPathSpecified
        {
            get
            {
                return
                    !string.IsNullOrWhiteSpace(_setDataPath) &&
                    !DefaultLegacyDataPath.Equals(_setDataPath, StringComparison.OrdinalIgnoreCase);
            }
        }

        string DefaultLegacyDataPath
        {
            get { return Path.Combine(StorageRootPath, @"Data\default.seq"); }
        }

        public string DocumentsPath
        {
            get
            {
                // A custom legacy file keeps its documents beside it: D:\x\main.seq gives
                // D:\x\Documents\main.draritro.
                return IsLegacyDataPathSpecified
                    ? Path.Combine(Path.GetDirectoryName(_setDataPath), "Documents", Path.GetFileNameWithoutExtension(_setDataPath) + ".draritro")
                    : Path.Combine(StorageRootPath, @"Documents\default.draritro");
            }
        }

        /// <summary>
        /// An explicit storage root wins; otherwise the default root depends on the instance name
        /// at the moment of the read.
        /// </summary>
        public string StorageRootPath
        {
            get { return !string.IsNullOrWhiteSpace(_storageRoot) ? _storageRoot : GetDefaultStorageRoot(); }
        }

        /// <summary>
        /// A new StorageLayout is built from the current root on every read, and ConfigFilePath and
        /// NodeStateFilePath go through it.
        /// </summary>
        public StorageLayout Layout
        {
            get { return new StorageLayout(StorageRootPath); }
        }

        public string ConfigFilePath
        {
            get { return Layout.ConfigFilePath; }
        }

        public string NodeStateFilePath
        {
            get { return Layout.NodeStateFilePath; }
        }

        public string AppDataPath
        {
            get { return Path.Combine(StorageRootPath, "AppData"); }
        }

        public string ExtentsPath
        {
            get { return Path.Combine(StorageRootPath, "Extents"); }
        }

        public string PackagesPath
        {
            get { return Path.Combine(StorageRootPath, "Packages"); }
        }

        public override void Enable(OptionSet options)
        {
            // The help text calls GetDefaultStorageRoot when the option is registered, so it shows
            // the root for whatever instance name is set at that moment.
            options.Add(
                "s=|storage=",
                "Set the folder where data for this instance will be stored; " + GetDefaultStorageRoot() + @"(\Instance\[Name]) is used by default.",
                v => _storageRoot = Path.GetFullPath(v));

            options.Add(
                "d=|data=",
                "OBSOLETE. Set the path to the legacy Seq data file; if present the file will be migrated.",
                v => _setDataPath = Path.GetFullPath(v), FeatureVisibility.Hidden);
        }

        string GetDefaultStorageRoot()
        {
            var baseDataPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Seq"));
            // With instance name "Dev" the root is the base folder plus Instance\Dev; with no name
            // it is the base folder itself.
            return _instanceNameFeature.HasValue ? Path.Combine(baseDataPath, "Instance", _instanceNameFeature.InstanceName) : baseDataPath;
        }
    }
}
