/*
 * Pairs an assembly name with its raw code bytes; the two-argument constructor assigns both as
 * given, with no checks.
 */
using System;

namespace Seq.Server.Data.Documents.Apps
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
