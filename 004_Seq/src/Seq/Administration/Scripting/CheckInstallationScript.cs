/*
 * Stops the Seq service, reinstalls it in setup mode, then reads the configured API listen URIs
 * and hands the first one back through the ref parameter. A failing install or config read returns
 * that nonzero exit code instead of 0.
 */
using System;
using System.Linq;
using Seq.Administration.Util;

namespace Seq.Administration.Scripting;

class CheckInstallationScript : SetupScript
{
    public CheckInstallationScript(Action<string> writeOutput, Action<string> writeError) : base(writeOutput, writeError) { }

    public int Run(ref string? listenUri)
    {
        WriteOutput("> # Ensuring the service is stopped for reconfiguration...");
        // The stop's exit code is discarded, so a service that is not running does not end the
        // check.
        RunCommand("service stop");

        if (!TryRunCommand("service install --setup", out var exit))
        {
            return exit;
        }

        string? uris = null;

        exit = SeqExeUtility.Run(
            "config get -k api.listenUris",
            s =>
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    uris = s.Trim();
                }
            },
            WriteError);

        if (exit != 0)
        {
            return exit;
        }


        if (!string.IsNullOrWhiteSpace(uris))
        {
            listenUri = uris.Split(new char[] { ',' }).FirstOrDefault();
        }

        return 0;
    }
}
