/*
 * Installs or reinstalls the Seq service from the given settings, echoing each step as a
 * shell-like transcript and returning the first nonzero exit code it meets. It removes an existing
 * default instance, then sets up Kestrel hosting or clears that setting. Next it either provisions
 * a restricted local account with a freshly generated password or installs under the default
 * identity. HTTPS listen ports are bound to an HTTP.sys certificate when a thumbprint is given.
 * First-run admin credentials are stored unless auth is skipped, with the password hashed by seq
 * itself, and the service is started last.
 */
using System;
using System.IO;
using Seq.Administration.Util;

namespace Seq.Administration.Scripting;

class InstallScript : SetupScript
{
    /// <summary>
    /// Echoed in place of passwords and the password hash wherever a command line or value would
    /// otherwise show them.
    /// </summary>
    const string Mask = "·····";
        
    public InstallScript(Action<string> writeOutput, Action<string> writeError) : base(writeOutput, writeError) { }

    public int Run(InstallScriptArgs args)
    {
        int exit;

        // An installed default instance is uninstalled first so the new install can change its
        // storage path; a failed stop is ignored, but a failed uninstall aborts.
        if (SeqExeUtility.DefaultInstanceIsInstalled())
        {
            WriteComment("An existing default service instance was detected; removing the service entry to update the storage path");
            WriteOutput("");
            RunCommand("service stop");
            if (!TryRunCommand("service uninstall", out exit))
            {
                return exit;
            }
        }

        var listenUris = string.Join(",", args.ListenUris);

        // The storage directory and its config must exist before the web server key can be set
        // there; without Kestrel, a stored api.webServer key is cleared only if Seq.json exists,
        // and a failed clear is ignored.
        if (args.UseKestrel)
        {
            if (!Directory.Exists(args.StoragePath))
            {
                WriteOutput("> mkdir \"" + args.StoragePath + "\"");
                Directory.CreateDirectory(args.StoragePath);
            }

            // The || short-circuits, so the key is set only after config create succeeds, and exit
            // holds the code of whichever command failed.
            if (!TryRunCommand("config create --storage=\"" + args.StoragePath + "\"", out exit) ||
                !TryRunCommand("config set --key=\"api.webServer\" --value=\"Kestrel\" --storage=\"" + args.StoragePath + "\"", out exit))
            {
                return exit;
            }
        }
        else if (File.Exists(Path.Combine(args.StoragePath, "Seq.json")))
        {
            TryRunCommand("config clear --key=\"api.webServer\" --storage=\"" + args.StoragePath + "\"", out _);
        }

        if (args.UseDefaultServiceAccount)
        {
            var machine = Environment.MachineName;
            var password = PasswordGenerator.GenerateServiceAccountPassword();

            // Deny rights applied to a newly created account, blocking network, batch, remote
            // interactive and interactive logons.
            var privileges = new[]
            {
                "SeDenyNetworkLogonRight",
                "SeDenyBatchLogonRight",
                "SeDenyRemoteInteractiveLogonRight",
                "SeDenyInteractiveLogonRight"
            };

            // Create the account if required; we cannot delete/recreate for password update because Seq
            // might be running as the account, and this will result in errors that we can't be bothered
            // to catch.
            WriteComment("Checking existence of the default service account");
            // A zero exit means the account exists; stderr is merged into output so the expected
            // failure for a missing account is not written as an error.
            exit = RunProcess("net", "user SeqDefaultInstance", redirectStderrToStdout: true);
            if (exit == 0)
            {
                WriteComment("Account exists; permissions already granted will be preserved, resetting password");
                // The real password goes to net and only the masked line is echoed; this same
                // password is later given to service install, so the two must match.
                exit = RunProcess(
                    "net",
                    $@"user SeqDefaultInstance ""{password}"" /Y",
                    $@"net user SeqDefaultInstance ""{Mask}"" /Y");

                if (exit != 0)
                {
                    return exit;
                }
            }
            else
            {
                WriteComment("Account does not exist; creating and applying default restrictions");
                
                exit = RunProcess(
                    "net",
                    $@"user SeqDefaultInstance ""{password}"" /add /passwordchg:no /fullname:""Seq Default Instance Service Account"" /Y",
                    $@"net user SeqDefaultInstance ""{Mask}"" /add /passwordchg:no /fullname:""Seq Default Instance Service Account"" /Y");

                if (exit != 0)
                {
                    return exit;
                }

                // Rights are added only when the account is new; AddAccountRights throws on
                // failure rather than returning an exit code.
                var helper = new AccountRightsHelper(machine + @"\SeqDefaultInstance");
                helper.AddAccountRights(privileges);

                // Marks the generated password as never expiring through PowerShell's
                // Set-LocalUser.
                exit = RunProcess("PowerShell.exe", "-Command \"Set-LocalUser -Name SeqDefaultInstance -PasswordNeverExpires:$True\"", redirectStderrToStdout: true);
                if (exit != 0)
                {
                    return exit;
                }
            }

            // Registers the service under the account with the generated password; the echoed line
            // carries the mask instead.
            exit = RunCommand(
                $@"service install --listen=""{listenUris}"" --storage=""{args.StoragePath}"" --username=""{machine}\SeqDefaultInstance"" --password=""{password}""",
                $@"service install --listen=""{listenUris}"" --storage=""{args.StoragePath}"" --username=""{machine}\SeqDefaultInstance"" --password=""{Mask}""");

            if (exit != 0)
            {
                return exit;
            }
        }
        else
        {
            // Without the default account, the service is installed with no --username or
            // --password.
            if (!TryRunCommand($@"service install --listen=""{listenUris}"" --storage=""{args.StoragePath}""", out exit))
            {
                return exit;
            }
        }

        if (!string.IsNullOrWhiteSpace(args.HttpSysCertificateThumbprint))
        {
            foreach (var uri in args.ListenUris)
            {
                var parsed = new Uri(uri);
                if (parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                    !TryRunCommand($@"bind-ssl --thumbprint=""{args.HttpSysCertificateThumbprint}"" --port={parsed.Port} --storage=""{args.StoragePath}""", out exit))
                {
                    return exit;
                }
            }
        }

        // The username is always stored when auth is not skipped; the password hash is stored only
        // when a non-blank password was given.
        if (!args.SkipAuth)
        {
            if (!TryRunCommand($@"config set --key=""firstRun.adminUsername"" --value=""{args.AdminUsername.Trim()}"" --storage=""{args.StoragePath}""", out exit))
            {
                return exit;
            }

            if (!string.IsNullOrWhiteSpace(args.AdminPassword))
            {
                string? adminPasswordHash = null;
                WriteOutput("> seq config hash");

                // The password travels on standard input, not the command line, and the last
                // non-blank output line, trimmed, becomes the hash.
                exit = SeqExeUtility.Run(
                    "config hash",
                    s => {
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            adminPasswordHash = s.Trim();
                        }
                    },
                    WriteError,
                    args.AdminPassword);

                if (exit != 0)
                {
                    return exit;
                }

                // Only the mask is echoed as the hash command's output.
                WriteOutput(Mask);
                WriteOutput("");

                // A zero exit with no non-blank output is still a failure, reported by exception
                // rather than exit code.
                if (adminPasswordHash == null)
                {
                    throw new InvalidOperationException("The `seq config hash` command did not produce output.");
                }

                exit = RunCommand($@"config set --key=""firstRun.adminPasswordHash"" --value=""{adminPasswordHash}"" --storage=""{args.StoragePath}""",
                               $@"config set --key=""firstRun.adminPasswordHash"" --value=""{Mask}"" --storage=""{args.StoragePath}""");
                    
                if (exit != 0)
                {
                    return exit;
                }
            }
        }

        // Every earlier failure returns early, so the service starts only after all required steps
        // succeeded; the start's exit code becomes the result.
        return RunCommand("service start");
    }
}
