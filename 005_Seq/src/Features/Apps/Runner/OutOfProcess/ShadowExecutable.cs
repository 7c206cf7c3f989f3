/*
 * Copies the whole folder that contains an executable into a new, uniquely named temporary folder
 * and exposes the copy's path, so the process runs from the copy instead of the original location.
 * The copy is made in the constructor. Dispose deletes the temporary folder and logs a warning
 * instead of throwing when deletion fails.
 */
using System;
using System.IO;

namespace Seq.Features.Apps.Runner.OutOfProcess
{
    class ShadowExecutable : IHostExecutable, IDisposable
    {
        readonly string _tempFolder;
        public ShadowExecutable(string descriptivePathSegment, string path)
        {
            if (descriptivePathSegment == null)
                throw new ArgumentNullException(nameof(descriptivePathSegment));
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            var folderPath = Path.GetDirectoryName(path);

            // For example, segment "AppHost" gives <temp>/Seq/AppHost/<32 hex digits>, because
            // format "n" leaves out the hyphens. A new GUID per instance keeps separate copies
            // apart.
            _tempFolder = Path.Combine(Path.GetTempPath(), "Seq", descriptivePathSegment, Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(_tempFolder);
            CopyDirectory(folderPath, _tempFolder);

            // The executable keeps its file name but now points into the copy.
            ExecutablePath = Path.Combine(_tempFolder, Path.GetFileName(path));
        }

        public string ExecutablePath { get; }

        /// <summary>
        /// A null appendArgs becomes an empty argument string.
        /// </summary>
        public (string ExecutablePath, string ExecutableArgs) GetPathAndArgs(string? appendArgs = null) => (ExecutablePath, appendArgs ?? "");

        static void CopyDirectory(string sourcePath, string destinationPath)
        {
            foreach (var dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destinationPath));

            foreach (var newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourcePath, destinationPath), true);
        }

        public void Dispose()
        {
            try
            {
                if (Directory.Exists(_tempFolder))
                    Directory.Delete(_tempFolder, true);
            }
            catch (Exception ex)
            {
                Serilog.Log.ForContext<ShadowExecutable>().Warning(ex, "Could not delete shadow copy folder");
            }
        }
    }
}
