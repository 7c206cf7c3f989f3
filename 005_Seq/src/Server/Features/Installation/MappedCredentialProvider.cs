/*
 * Process-wide NuGet credential provider that returns credentials registered per base URI.
 * AddOrUpdate stores them in a case-insensitive concurrent map on the single instance.
 * GetCredentials matches a request URI exactly, or by a registered key followed by a slash or
 * question mark, and otherwise defers to NuGet's null provider.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using NuGet;

namespace Seq.Server.Features.Installation
{
    sealed class MappedCredentialProvider : ICredentialProvider
    {
        readonly ConcurrentDictionary<string, ICredentials> _map = new ConcurrentDictionary<string, ICredentials>(StringComparer.OrdinalIgnoreCase);

        MappedCredentialProvider()
        {
        }

        public static MappedCredentialProvider Instance { get; } = new MappedCredentialProvider();

        public ICredentials GetCredentials(Uri uri, IWebProxy proxy, CredentialType credentialType, bool retrying)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // Only request credentials are looked up; every other credential type goes straight to
            // the fallback.
            if (credentialType == CredentialType.RequestCredentials)
            {
                var uristr = uri.ToString();
                ICredentials credentials;

                // Accept URIs, excluding path if present.
                // https://github.com/NuGet/NuGetDocs/issues/383
                // https://github.com/NuGet/NuGet.Client/blob/cb2664b36897e524ab95bcc67eb62f89a2ea584e/src/NuGet.Core/NuGet.Packaging/Credentials/CredentialService.cs#L466
                if (_map.TryGetValue(uristr, out credentials))
                    return credentials;

                // The boundary character stops partial matches: key K matches K + "/index" or K +
                // "?q", but not K + "2". When several keys match, the first one the enumeration
                // yields wins.
                var kvp = _map.FirstOrDefault(kvp =>
                                              uristr.StartsWith(kvp.Key + "/", StringComparison.OrdinalIgnoreCase) ||
                                              uristr.StartsWith(kvp.Key + "?", StringComparison.OrdinalIgnoreCase));
                // A default pair has a null key, which signals that nothing matched.
                if (kvp.Key != null)
                    return kvp.Value;
            }

            return NullCredentialProvider.Instance.GetCredentials(uri, proxy, credentialType, retrying);
        }

        public static void AddOrUpdate(string baseUri, ICredentials credentials)
        {
            if (baseUri == null)
                throw new ArgumentNullException(nameof(baseUri));

            // A later registration for the same base URI, ignoring case, replaces the earlier
            // credentials.
            Instance._map.AddOrUpdate(baseUri, credentials, (_, __) => credentials);
        }
    }
}
