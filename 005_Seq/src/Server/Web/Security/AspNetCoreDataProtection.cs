/*
 * Reloads the ASP.NET Core data-protection keys from the metastore. It points the XML key
 * repository at the document store, then makes the key ring provider rebuild its cached key ring.
 */
using System.Reflection;
using Microsoft.AspNetCore.DataProtection.KeyManagement.Internal;
using Seq.Metastore;

namespace Seq.Server.Web.Security;

class AspNetCoreDataProtection(
    DocumentStoreXmlRepository xmlRepository,
    Lazy<DocumentStore> documentStore,
    IKeyRingProvider keyRingProvider)
{
    public void ReloadKeys()
    {
        xmlRepository.InitializeDocumentStore(documentStore.Value);

        // The provider has no public refresh method, so its non-public RefreshCurrentKeyRing is
        // found and invoked by reflection; if the method is absent, GetMethod returns null and
        // Invoke throws.
        keyRingProvider.GetType().GetMethod("RefreshCurrentKeyRing", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(keyRingProvider, []);
    }
}
