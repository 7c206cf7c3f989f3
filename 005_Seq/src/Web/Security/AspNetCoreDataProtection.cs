/*
 * Reloads the ASP.NET Core data protection keys from the document store once that store exists.
 * The XML repository is bound to the lazily created store, then the key ring provider is told to
 * rebuild its cached key ring.
 */
using System.Reflection;
using Microsoft.AspNetCore.DataProtection.KeyManagement.Internal;
using Seq.Metastore;
// ReSharper disable RedundantNameQualifier

namespace Seq.Web.Security;

// https://docs.microsoft.com/en-gb/aspnet/core/security/data-protection/implementation/key-storage-providers?tabs=visual-studio
class AspNetCoreDataProtection
{
    readonly DocumentStoreXmlRepository _xmlRepository;
    readonly Lazy<DocumentStore> _documentStore;
    readonly IKeyRingProvider _keyRingProvider;

    public AspNetCoreDataProtection(
        DocumentStoreXmlRepository xmlRepository,
        Lazy<DocumentStore> documentStore,
        IKeyRingProvider keyRingProvider)
    {
        _xmlRepository = xmlRepository;
        _documentStore = documentStore;
        _keyRingProvider = keyRingProvider;
    }

    public void ReloadKeys()
    {
        // Binding has to come first, because the repository returns no keys and stores nothing
        // while it has no document store.
        _xmlRepository.InitializeDocumentStore(_documentStore.Value);
        // The refresh method is non-public, so it is looked up by reflection on the provider's
        // runtime type.
        var refreshCurrentKeyRing = _keyRingProvider.GetType().GetMethod("RefreshCurrentKeyRing", BindingFlags.Instance | BindingFlags.NonPublic)!;
        refreshCurrentKeyRing.Invoke(_keyRingProvider, []);
    }
}
