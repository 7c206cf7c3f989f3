using Newtonsoft.Json.Linq;
using Seq.Metastore.Serialization;

namespace Seq.Metastore.Documents;

/// <summary>
/// Version checks for documents that implement <see cref="IVersionedDocument"/>.
/// </summary>
public static class VersionedDocument
{
    public sealed class PreparedStore
    {
        readonly IVersionedDocument? _document;
        readonly int _version;

        internal PreparedStore(string json, IVersionedDocument? document, int version)
        {
            Json = json;
            _document = document;
            _version = version;
        }

        public string Json { get; }

        /// <summary>
        /// Gives the document its new version, once the JSON has been written.
        /// </summary>
        public void Complete()
        {
            if (_document != null)
                _document.Version = _version;
        }
    }

    /// <summary>
    /// Serializes the document with the version that follows the stored one; a versioned document
    /// that is not current is refused unless its type is relaxed.
    /// </summary>
    public static PreparedStore PrepareStore(IIdentifiable document, string? storedJson)
    {
        if (document is not IVersionedDocument versioned)
            return new PreparedStore(DocumentSerializer.Serialize(document), null, 0);

        if (storedJson != null)
            EnsureCurrent(document, storedJson);

        var newVersion = (storedJson != null ? ReadVersion(storedJson) : 0) + 1;
        var version = versioned.Version;
        versioned.Version = newVersion;
        try
        {
            return new PreparedStore(DocumentSerializer.Serialize(document), versioned, newVersion);
        }
        finally
        {
            versioned.Version = version;
        }
    }

    public static void EnsureCurrent(IIdentifiable document, string storedJson)
    {
        if (document is not IVersionedDocument versioned || IsRelaxed(document.GetType()))
            return;

        var storedVersion = ReadVersion(storedJson);
        if (storedVersion != versioned.Version)
            throw new DocumentConflictException($"The document `{document.Id}` is at version {storedVersion}, but version {versioned.Version} was given; it has been changed since it was loaded.");
    }

    /// <summary>
    /// A versioned document must be removed through its loaded copy, unless its type is relaxed.
    /// </summary>
    public static void EnsureRemovableById(Type documentType, string id)
    {
        if (typeof(IVersionedDocument).IsAssignableFrom(documentType) && !IsRelaxed(documentType))
            throw new InvalidOperationException($"The versioned document `{id}` can only be removed through its loaded copy.");
    }

    static bool IsRelaxed(Type documentType)
    {
        return MetastoreDocument.GetAttribute(documentType)?.RelaxedVersioning ?? false;
    }

    static int ReadVersion(string json)
    {
        var version = DocumentSerializer.Deserialize<JObject>(json)["Version"];
        return version == null || version.Type == JTokenType.Null ? 1 : version.Value<int>();
    }
}
