/*
 * Reads resources embedded in this assembly, either as bytes or as text. A name is resolved by
 * putting the assembly's simple name in front of it, so "Resources.InitialSchema.sql" is looked up
 * as that name prefixed by the assembly name and a dot. An unknown name throws
 * MissingManifestResourceException.
 */
using System.Reflection;
using System.Resources;

namespace Seq.Metastore.MSSql.Util;

static class ManifestResources
{
    public static byte[] LoadBytes(string embedName)
    {
        using var stream = LoadStream(embedName);
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    static Stream LoadStream(string embedName)
    {
        var asmName = typeof(ManifestResources).GetTypeInfo().Assembly.GetName().Name;
        var stream = typeof(ManifestResources).GetTypeInfo().Assembly.GetManifestResourceStream($"{asmName}.{embedName}");
        if (stream == null)
            throw new MissingManifestResourceException("Could not load manifest resource stream.");
        return stream;
    }

    public static string LoadText(string embedName)
    {
        using var stream = LoadStream(embedName);
        // StreamReader reads UTF-8 unless a byte-order mark says otherwise.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
