/*
 * Logs one information event at startup with the server version, the process bitness, the .NET
 * runtime version, and the OS version and bitness. Autofac calls Start through IStartable when the
 * container is built.
 */
using System;
using Autofac;
using Serilog;

namespace Seq.Server.Features.Monitoring
{
    public class EnvironmentInformationWriter : IStartable
    {
        public void Start()
        {
            Log.ForContext<EnvironmentInformationWriter>().Information("Seq {SeqVersion} {ProcessWordSize}-bit running on .NET {DotNetVersion} and OS {OSVersion} {OSWordSize}-bit",
                Program.Version, Environment.Is64BitProcess ? 64 : 32, Environment.Version, Environment.OSVersion, Environment.Is64BitOperatingSystem ? 64 : 32);
        }
    }
}
