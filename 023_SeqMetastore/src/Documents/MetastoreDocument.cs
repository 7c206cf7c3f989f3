/*
 * Works out a document type's id prefix, which is the attribute's IdPrefix or else the lowercased
 * type name with a hyphen, and matches ids against it.
 */
using System.Reflection;

namespace Seq.Metastore.Documents;

public static class MetastoreDocument
{
    /// <summary>
    /// For example "user-" for User; object has the empty prefix, which matches every id.
    /// </summary>
    public static string GetIdPrefix<TDocument>()
    {
        return GetIdPrefix(typeof(TDocument));
    }

    public static string GetIdPrefix(Type documentType)
    {
        if (documentType == typeof(object))
            return "";

        // An attribute whose IdPrefix is null still falls back to the type-name default.
        return GetAttribute(documentType)?.IdPrefix ?? documentType.Name.ToLowerInvariant() + "-";
    }

    public static bool Is<TDocument>(string id)
    {
        // The comparison is ordinal and case-sensitive, so "User-1" is not a "user-" id.
        return id.StartsWith(GetIdPrefix<TDocument>(), StringComparison.Ordinal);
    }

    internal static MetastoreDocumentAttribute? GetAttribute(Type documentType)
    {
        return documentType.GetCustomAttribute<MetastoreDocumentAttribute>();
    }
}
