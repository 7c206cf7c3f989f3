/*
 * Returns this node to standalone by deleting its node state file, which is how DescribeCommand
 * tells a standalone node. It only checks that the config file exists. The state file is never
 * read, so no encryption key is needed. It returns 0 on success and 1 with the exception printed
 * on failure.
 */
using System;
using System.IO;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Config;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Cli.Node
{
    [Command(CommandName, SubCommandName, "Reset the current node to standalone state")]
    class ResetCommand : Command
    {
        const string
            CommandName = "node",
            SubCommandName = "reset";

        readonly StoragePathFeature _storagePath;

        public ResetCommand()
        {
            var instanceNameFeature = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
        }

        protected override int Run(TextWriter cout)
        {
            // This check is outside the try, so the catch never writes to a null writer.
            if (cout == null) throw new ArgumentNullException(nameof(cout));

            try
            {
                if (!File.Exists(_storagePath.Layout.ConfigFilePath))
                {
                    cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, " +
                                   "or use `seq config create` to set this up before working with the `node` command.");
                    return 1;
                }

                // No secret key is read here, because the state file is only deleted, never
                // decrypted.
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

            // A file that is already gone is not an error, so resetting a standalone node still
            // returns 0.
            if (File.Exists(clusterStateFilePath))
                File.Delete(clusterStateFilePath);
        }
    }
}
