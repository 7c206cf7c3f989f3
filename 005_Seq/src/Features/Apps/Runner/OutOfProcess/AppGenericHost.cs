/*
 * Finds helper executables relative to the folder of the running assembly and hands the host
 * executable to a shadow copy. Each path property first looks in an installed subfolder next to
 * the assembly; if that file is absent, it falls back to a path three levels up inside a debug
 * build output, which is returned without checking that it exists.
 */
using System.IO;

namespace Seq.Features.Apps.Runner.OutOfProcess
{
    static class AppGenericHost
    {
        private static string InstalledExecutablePath
        {
            get
            {
                // When GetDirectoryName returns null, as it does for a root path, the current
                // directory "." is used as the base.
                var baseLocation = Path.GetDirectoryName(Path.GetFullPath(typeof(AppGenericHost).Assembly.Location)) ?? ".";

                var dirLocation = Path.Combine(baseLocation, "AppHost", "Seq.Apps.GenericHost.exe");
                if (!File.Exists(dirLocation))
                    dirLocation = Path.Combine(baseLocation, @"..\..\..\Seq.Apps.GenericHost\bin\Debug\Seq.Apps.GenericHost.exe");
                return dirLocation;
            }

        }
        public static ShadowExecutable CreateHostExecutable()
        {
            // Copies the host's whole folder to a temporary location, so the process runs from
            // that copy.
            return new ShadowExecutable("AppHost", InstalledExecutablePath);
        }


        public static string InterrogatorPath
        {
            get
            {
                var baseLocation = Path.GetDirectoryName(Path.GetFullPath(typeof(AppGenericHost).Assembly.Location)) ?? ".";

                var dirLocation = Path.Combine(baseLocation, "Interrogator", "Seq.Apps.Interrogator.exe");
                if (!File.Exists(dirLocation))
                    dirLocation = Path.Combine(baseLocation, @"..\..\..\Seq.Apps.Interrogator\bin\Debug\Seq.Apps.Interrogator.exe");
                return dirLocation;
            }
        }
    }
}
