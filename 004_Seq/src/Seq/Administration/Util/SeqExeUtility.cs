/*
 * Locates seq.exe one directory above this assembly, falling back to a relative debug build path,
 * and runs it with --nologo appended. On top of that it parses the command output to find the
 * default instance's storage path and listen URIs, and treats a found storage path as meaning the
 * default instance is installed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Seq.Administration.Util;

static class SeqExeUtility
{
    /// <summary>
    /// e.g. the line "* [Default] -&gt; D:\Data" yields the storage path "D:\Data".
    /// </summary>
    const string DefaultPrefix = "* [Default] -> ";

    public static int Run(string args, Action<string> writeOutput, Action<string> writeError, string? stdin = null)
    {
        // The current directory is used when the assembly path has no parent directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(typeof(SeqExeUtility).Assembly.Location)) ?? ".";
        var exePath = Path.Combine(dir, @"..\seq.exe");
            
        if (!File.Exists(exePath))
        {
            // To facilitate debugging/testing, try to run out of the main Seq executable directory too
            exePath = Path.Combine(dir, @"..\..\..\..\Seq\bin\Debug\net9.0\seq.exe");
        }
            
        // --nologo is appended to every argument string before launch.
        return CaptiveProcess.Run(exePath, args + " --nologo", writeOutput, writeError, stdin: stdin);
    }

    /// <summary>
    /// Returns false on a nonzero exit or when no line starts with the prefix followed by at least
    /// one more character; stderr is discarded.
    /// </summary>
    public static bool TryGetDefaultInstanceInstalledStoragePath([NotNullWhen(true)] out string? path)
    {
        var output = new StringWriter();
            
        var exit = Run("list --nologo", output.WriteLine, _ => { });
        if (exit != 0)
        {
            path = null;
            return false;
        }

        // The first matching line wins, and the text after the prefix is trimmed.
        var defaultStorage = output
            .ToString()
            .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(l => l.StartsWith(DefaultPrefix, StringComparison.Ordinal) && l.Length > DefaultPrefix.Length);
            
        if (defaultStorage == null)
        {
            path = null;
            return false;
        }
            
        path = defaultStorage.Substring(DefaultPrefix.Length).Trim();
        return true;
    }

    public static bool TryGetDefaultInstanceInstalledListenUris([NotNullWhen(true)] out string? listenUris)
    {
        var output = new StringWriter();
            
        // The whole trimmed output is returned, so several lines stay joined by newlines; blank
        // output counts as not found.
        var exit = Run("config --nologo -k api.listenUris", output.WriteLine, _ => { });
        if (exit != 0)
        {
            listenUris = null;
            return false;
        }

        listenUris = output.ToString().Trim();
        return !string.IsNullOrEmpty(listenUris);
    }

    /// <summary>
    /// Installed means list succeeds and reports a default instance with a storage path.
    /// </summary>
    public static bool DefaultInstanceIsInstalled()
    {
        return TryGetDefaultInstanceInstalledStoragePath(out _);
    }
}
