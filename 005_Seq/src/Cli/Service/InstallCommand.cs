/*
 * Builds an sc.exe create command that registers the server as an auto-start Windows service. The
 * service's command line runs this executable with the configured storage path, the listen URIs
 * and the instance name, and can name the account the service runs under.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;

namespace Seq.Cli.Service;

[Command("service", "install", "Install the server as a Windows service")]
class InstallCommand : ServiceCommand
{
    readonly StoragePathFeature _storagePath;
    readonly ListenUrisFeature _listenUris;
    readonly UsernamePasswordFeature _account;
    bool _setup;

    public InstallCommand()
    {
        _storagePath = Enable(new StoragePathFeature(InstanceName));
        _listenUris = Enable<ListenUrisFeature>();
        _account = Enable<UsernamePasswordFeature>();
        // With --setup the listen argument is left out of the service command line, and only the
        // storage path and instance name are passed.
        Options.Add("setup", "Reinstall the service with the storage location and listen addresses already configured", _ => _setup = true);
    }

    protected override int RunService(TextWriter cout)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The executable's path is not known.");
        var listen = _setup ? "" : $" --listen={_listenUris.Normalize()}";
        // Quotes around paths are written as backslash-escaped quotes because the whole command
        // line is itself wrapped in quotes as the binPath= value.
        var binPath = $"\\\"{exe}\\\" run --storage=\\\"{_storagePath.StorageRootPath}\\\"{listen}";
        if (InstanceName.HasValue)
            binPath += $" --name=\\\"{InstanceName.InstanceName}\\\"";

        // obj= and password= are added only when a username was given.
        var account = _account.Username == null ? "" : $" obj= \"{_account.Username}\" password= \"{_account.Password}\"";
        return RunServiceControl($"create \"{ServiceName}\" start= auto binPath= \"{binPath}\"{account}", cout);
    }
}
