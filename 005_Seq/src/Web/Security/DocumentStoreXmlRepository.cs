using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Seq.Data;
using Seq.Data.Security;
using Seq.Metastore;
using Serilog;
// ReSharper disable RedundantNameQualifier

namespace Seq.Web.Security;

/// <summary>
/// Data-protection key store backed by the document store. Reads and writes are no-ops until a
/// store is supplied.
/// </summary>
class DocumentStoreXmlRepository : IXmlRepository
{
    /// <summary>
    /// Volatile, because initialization and key requests may run on different threads.
    /// </summary>
    volatile DocumentStore? _documentStore;

    public void InitializeDocumentStore(DocumentStore documentStore)
    {
        // Setting the same store again is allowed and does nothing. A different store is refused
        // so keys never split across stores.
        if (_documentStore != null && documentStore != _documentStore)
            throw new NotSupportedException("Document store cannot be reinitialized to a different value.");

        _documentStore = documentStore;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        // We're being asked for keys before the system is initialized. This happens when HTTP requests occur very early.
        // This scenario is benign; we'll just skip loading the encryption keys until the next reload of this configuration,
        // because afterwards it won't matter. These requests aren't things we care about too. This scenario only matters for requests to
        // _existing_ encrypted parts of the system, which we won't have that early on.
        if (_documentStore == null)
        {
            Log.Debug("Skipping XML key loading; the data protection repository hasn't been fully initialized yet");
            return Array.Empty<XElement>();
        }

        using var session = _documentStore.BeginSession();

        var xmlKeys = session.LoadAll<XmlKey>().ToList();
        var result = new List<XElement>(xmlKeys.Count);
        foreach (var xmlKey in xmlKeys)
        {
            Log.Information("Loaded key {XmlKeyId} with friendly name {FriendlyName}", xmlKey.Id, xmlKey.FriendlyName);
            // Element must hold serialized XML; a null or malformed value throws and fails the
            // whole load.
            result.Add(XElement.Parse(xmlKey.Element!));
        }

        return result;
    }

    public void StoreElement(XElement element, string? friendlyName)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));
        
        // A key generated before initialization is dropped rather than kept, so it will not
        // survive a reload.
        if (_documentStore == null)
        {
            Log.Debug("Skipping XML key storage; the data protection repository hasn't been fully initialized yet");
            return;
        }
        
        // The friendly name is only used in logs and stored for display.
        var fn = friendlyName ?? "<not supplied>";

        using var session = _documentStore.BeginSession();
        
        Log.Information("Storing new key {FriendlyName}", fn);
        session.Create(new XmlKey
        {
            Element = element.ToString(SaveOptions.DisableFormatting),
            FriendlyName = fn
        });
    }
}
