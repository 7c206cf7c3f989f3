/*
 * Pairs an assembly name with its raw code bytes. The obsolete parameterless constructor is for
 * persistence and leaves both properties null.
 */
using System;

namespace Seq.Server.Data.Apps
{
    public class AppAssembly
    {
        [Obsolete("Persistence constructor")]
        public AppAssembly()
        {
        }

        public AppAssembly(string assemblyName, byte[] code)
        {
            AssemblyName = assemblyName;
            Code = code;
        }

        public string AssemblyName { get; set; }

        public byte[] Code { get; set; }
    }
}
