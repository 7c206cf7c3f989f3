/*
 * Reads resources embedded in this assembly, either as text or as raw bytes.
 */
using System.IO;
using System.Reflection;
using System.Resources;

namespace Seq.Metastore.Postgres.Util;

static class ManifestResources
{
    public static string LoadText(string embedName)
    {
        using (var stream = LoadStream(embedName))
        using (var reader = new StreamReader(stream))
        {
            return reader.ReadToEnd();
        }
    }

    public static byte[] LoadBytes(string embedName)
    {
        using (var stream = LoadStream(embedName))
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Names are prefixed with the assembly name, so "Resources.InitialSchema.sql" is looked up as
    /// the assembly name followed by ".Resources.InitialSchema.sql". A missing resource throws here
    /// rather than returning null.
    /// </summary>
    static Stream LoadStream(string embedName)
    {
        var name = typeof(ManifestResources).GetTypeInfo().Assembly.GetName().Name;
        var stream = typeof(ManifestResources).GetTypeInfo().Assembly.GetManifestResourceStream(name + "." + embedName);
        if (stream == null) throw new MissingManifestResourceException("Could not load manifest resource stream.");
        return stream;
    }
}
