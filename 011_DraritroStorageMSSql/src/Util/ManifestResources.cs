/*
 * Reads resources embedded in this assembly as bytes or as text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Draritro.Storage.MSSql.Util
{
    internal static class ManifestResources
    {
        public static byte[] LoadBytes(string embedName)
        {
            using var stream = LoadStream(embedName);
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }

        private static Stream LoadStream(string embedName)
        {
            var assemblyName = typeof(ManifestResources).GetTypeInfo().Assembly.GetName().Name;
            // Resource names are prefixed with the assembly name: "Resources.InitialSchema.sql" in
            // an assembly named A becomes "A.Resources.InitialSchema.sql".
            var stream = typeof(ManifestResources).GetTypeInfo().Assembly.GetManifestResourceStream($"{assemblyName}.{embedName}");
            // A name that matches no resource throws here instead of handing null to callers.
            if (stream == null)
                throw new MissingManifestResourceException("Could not load manifest resource stream.");
            return stream;
        }

        public static string LoadText(string embedName)
        {
            using var stream = LoadStream(embedName);
            // StreamReader defaults to UTF-8 and honors a byte order mark if one is present.
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
