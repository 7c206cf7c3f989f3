/*
 * Lists Seq instances by reading Windows service registrations from the registry and extracting
 * each one's storage path from its command line. A service counts as an instance when it is named
 * `Seq` or its name starts with `Seq (`.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Seq.Cli.Platform;

namespace Seq.Cli;

/// <summary>
/// The default instance is marked `* [Default] -> <storage path>`; named instances are listed as
/// `  [name] -> <storage path>`.
/// </summary>
[Command("list", "List the Seq instances installed as Windows services on this machine")]
class ListCommand : Command
{
    protected override int Run(TextWriter cout)
    {
        if (!OperatingSystem.IsWindows())
        {
            cout.WriteLine("This platform has no service manager that Seq instances are installed into.");
            return 1;
        }

        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        foreach (var name in services?.GetSubKeyNames().Where(n => n == "Seq" || n.StartsWith("Seq (", StringComparison.Ordinal)) ?? [])
        {
            using var service = services!.OpenSubKey(name);
            // The path is the first `--storage="..."` value in ImagePath; a missing key, a missing
            // value or no match prints an empty path rather than an error.
            var storage = Regex.Match(service?.GetValue("ImagePath") as string ?? "", "--storage=\"([^\"]*)\"").Groups[1].Value;
            // For a service named `Seq (dev)`, Substring(5) drops `Seq (` and TrimEnd removes the
            // `)`, so the line shows `[dev]`.
            cout.WriteLine(name == "Seq" ? $"* [Default] -> {storage}" : $"  [{name.Substring(5).TrimEnd(')')}] -> {storage}");
        }

        return 0;
    }
}
