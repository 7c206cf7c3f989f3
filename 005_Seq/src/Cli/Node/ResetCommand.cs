/*
 * Returns a node to standalone by deleting its node state file, after which describe reports the
 * role Standalone. Run requires only the config file. No configuration is loaded and no encryption
 * is built, because the state file is deleted rather than read.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Config.Overrides;

#pragma warning disable 8509

namespace Seq.Cli.Node;

[Command("node", "reset", "Reset the current node to standalone state")]
class ResetCommand : Command
{
    const string CommandName = "node";
    const string SubCommandName = "reset";

    readonly StoragePathFeature _storagePath;

    public ResetCommand()
    {
        var instanceName = Enable<InstanceNameFeature>();
        _storagePath = Enable(new StoragePathFeature(instanceName));
    }

    protected override int Run(TextWriter cout)
    {
        if (cout == null) throw new ArgumentNullException(nameof(cout));

        try
        {
            if (!File.Exists(_storagePath.Layout.ConfigFilePath))
            {
                cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, or use `seq config create` to set this up before working with the `node` command.");
                return 1;
            }

            // Exit code 0 is returned even if the node was already standalone, because ResetNode
            // skips a missing file.
            ResetNode(_storagePath.Layout.NodeStateFilePath);
            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not reset the node");
            cout.WriteLine(ex);
            return 1;
        }
    }

    static void ResetNode(string clusterStateFilePath)
    {
        if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));

        // The existence check makes reset idempotent; a second reset finds no file and does
        // nothing.
        if (File.Exists(clusterStateFilePath))
            File.Delete(clusterStateFilePath);
    }
}
