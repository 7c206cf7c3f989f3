using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Engine.Internal.OS;

namespace Seq.Cli
{
    /// <summary>
    /// HTTP.sys, the default web server on Windows, serves `https://` listen URIs with the certificate
    /// bound to their port; an earlier binding on the port is replaced.
    /// </summary>
    [Command("bind-ssl", "Bind a certificate from the local machine's certificate store to a port for HTTP.sys")]
    class BindSslCommand : Command
    {
        /// <summary>
        /// Identifies the application that owns the bindings made by this command.
        /// </summary>
        const string AppId = "{ca36c752-fc4c-417e-a94c-c9acb821de32}";

        string? _thumbprint;
        string? _port;

        public BindSslCommand()
        {
            var instanceName = Enable<InstanceNameFeature>();
            Enable(new StoragePathFeature(instanceName));
            Options.Add("thumbprint=", "The thumbprint of the certificate, in the local machine's personal store", v => _thumbprint = v.Trim());
            Options.Add("port=", "The port of the `https://` listen URI", v => _port = v.Trim());
        }

        protected override int Run(TextWriter cout)
        {
            if (!OperatingSystem.IsWindows())
            {
                cout.WriteLine("This platform has no HTTP.sys to bind a certificate in; Kestrel serves `https://` listen URIs with the certificates in the storage folder's `Certificates` folder.");
                return 1;
            }

            if (_thumbprint == null || _port == null)
            {
                cout.WriteLine("A certificate and port must be specified with `--thumbprint` and `--port`.");
                return 1;
            }

            CaptiveProcess.Run("netsh.exe", $"http delete sslcert ipport=0.0.0.0:{_port}");
            return CaptiveProcess.Run("netsh.exe", $"http add sslcert ipport=0.0.0.0:{_port} certhash={_thumbprint} appid={AppId}", cout.WriteLine, cout.WriteLine);
        }
    }
}
