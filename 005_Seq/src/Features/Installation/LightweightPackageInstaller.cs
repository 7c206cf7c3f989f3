/*
 * Extracts a .nupkg, read as an Open Packaging Conventions package, into a directory. It skips
 * packaging metadata parts and throws on any part that would land outside the target. Parts are
 * written in GetParts order, overwriting existing files.
 */
using System.IO.Packaging;

namespace Seq.Features.Installation;

static class LightweightPackageInstaller
{
    /// <summary>
    /// These prefixes are matched case-insensitively against paths from GetPath, after the local
    /// directory separator has been applied.
    /// </summary>
    static readonly string[] ExcludePaths = ["_rels", "package\\services\\metadata"];

    public static void Install(string packageFile, string directory)
    {
        // Cloned from:
        // https://github.com/NuGet/NuGet.Client/blob/dev/src/NuGet.Core/NuGet.Packaging/PackageExtraction/PackageExtractor.cs
        // This is the minimal subset of functionality that Seq supports currently, to avoid the need for the
        // heavyweight `NuGet.PackageManagement` assembly.

        using var package = Package.Open(packageFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        var parts = package.GetParts()
            .Where(part => IsPackageFile(part))
            .ToList();

        var basePath = Path.GetFullPath(directory);

        foreach (var part in parts)
        {
            var path = GetPath(part.Uri);
            path = Path.GetFullPath(Path.Combine(basePath, path));
            // The check runs after GetFullPath, so ".." segments in a part name are already
            // resolved; a throw leaves earlier parts on disk.
            if (!IsWithin(basePath, path))
                throw new InvalidDataException($"The package part `{part.Uri}` would be extracted outside the target directory.");
            var dir = Path.GetDirectoryName(path);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var stream = part.GetStream())
                stream.CopyTo(fileStream);
        }
    }

    /// <summary>
    /// For example, base C:\p with C:\p\lib\a.dll gives "lib\a.dll" and is inside, while C:\q\a.dll
    /// gives "..\q\a.dll" and is rejected.
    /// </summary>
    private static bool IsWithin(string basePath, string fullPath)
    {
        var relative = Path.GetRelativePath(basePath, fullPath);
        return relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !Path.IsPathRooted(relative);
    }

    // From `PackageHelper.IsPackageFile`
    private static bool IsPackageFile(PackagePart part)
    {
        var path = GetPath(part.Uri);
        return !ExcludePaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    // From `PackageHelper.GetPath`
    private static string GetPath(Uri uri)
    {
        // Example: "/lib/net8.0/My%20App.dll" becomes "lib\net8.0\My App.dll" on Windows;
        // unescaping runs after the separator swap.
        var path = uri.OriginalString;

        // Trim the leading '/'
        if (path.StartsWith('/'))
            path = path.Substring(1);

        // Replace '/' with Path.DirectorySeparatorChar
        return Uri.UnescapeDataString(path.Replace('/', Path.DirectorySeparatorChar));
    }
}
