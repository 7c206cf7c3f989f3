/*
 * Reads package metadata, latest versions and package content from a NuGet v3 feed through one
 * HttpClient, which carries the feed's credentials and gzip/deflate decompression. Each lookup
 * first fetches the feed's service index via GetBaseAddressAsync to find a resource base URL, then
 * builds lowercase package paths beneath it. JSON responses are fetched through JsonAsync, and
 * every request runs through RequestAsync, which disposes the request and response once its
 * callback returns. Nothing is cached, so the service index is requested again on every lookup.
 * Dispose releases the HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Server.Util;
using Serilog;

namespace Seq.Server.Features.Installation.NuGet
{
    public class PackageRepositoryV3 : IDisposable, IPackageRepository
    {
        readonly HttpClient _client;
        readonly Uri _baseAddress;

        // The fallback URL and resource type name are an attempt to work with NuGet feeds that haven't
        // been updated for the current alpha/beta/rc version of the service index. These aren't yet flexible
        // enough to support just any old feed, however.
        const string RegistrationsBaseUrlFallbackResourceType = "RegistrationsBaseUrl";
        /// <summary>
        /// This type is searched first; the unversioned fallback type is matched only when no
        /// resource of this type is present.
        /// </summary>
        const string RegistrationsBaseUrlResourceType = "RegistrationsBaseUrl/3.6.0";
        /// <summary>
        /// Used only when a registration leaf lacks "packageContent", and it has no fallback type.
        /// </summary>
        const string PackageBaseAddressResourceType = "PackageBaseAddress/3.0.0";

        public PackageRepositoryV3(Feed feed)
        {
            if (feed == null) throw new ArgumentNullException(nameof(feed));
            _client = new HttpClient(new HttpClientHandler
            {
                Credentials = feed.Credentials,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            });
            _baseAddress = feed.Location;
        }

        async Task<Uri> GetBaseAddressAsync(string resourceTypeName, string fallbackResourceTypeName = null)
        {
            JObject serviceIndex = null;

            try
            {
                serviceIndex = await JsonAsync(HttpMethod.Get, _baseAddress);
            }
            catch (Exception originalException)
            {
                // A location that already ends in index.json gets no retry, and the original
                // exception propagates unchanged.
                if (_baseAddress.AbsolutePath.EndsWith("index.json"))
                    throw;

                Log.Information("The original request for {FeedLocation} failed; speculatively trying the `index.json` variant", _baseAddress);

                // Captured so that, if the retry also fails, the original failure is rethrown with
                // its own stack trace instead of the retry's error.
                var dispatchInfo = ExceptionDispatchInfo.Capture(originalException);
                var speculativeUri = new UriBuilder(_baseAddress);
                if (!speculativeUri.Path.EndsWith("/")) speculativeUri.Path += "/";
                speculativeUri.Path += "index.json";

                try
                {
                    serviceIndex = await JsonAsync(HttpMethod.Get, speculativeUri.Uri);
                    Log.Information("The speculative retry worked; the feed location {FeedLocation} should be updated to include a trailing `index.json`", _baseAddress);
                }
                catch
                {
                    dispatchInfo.Throw();
                }

            }

            // serviceIndex is set by this point, because both paths above either assign it or
            // throw.
            if (!serviceIndex.TryGetValue("resources", out var resources) ||
                !(resources is JArray resourcesArray))
                throw new InvalidDataException("The package feed did not respond with the expected JSON schema.");

            var resourceTypeElement =
                resourcesArray.OfType<JObject>()
                    .FirstOrDefault(o => o.TryGetValue("@type", out var type) && type?.Value<string>() == resourceTypeName) ??
                resourcesArray.OfType<JObject>()
                    .FirstOrDefault(o => o.TryGetValue("@type", out var type) && type?.Value<string>() == fallbackResourceTypeName);

            // The message names only the primary type, even when the fallback was searched too.
            if (resourceTypeElement == null ||
                !resourceTypeElement.TryGetValue("@id", out var baseAddress) ||
                !(baseAddress is JValue baseAddressValue))
                throw new InvalidDataException($"The package feed did not specify a `{resourceTypeName}` resource.");

            // The "@id" must be an absolute URI; a relative string makes the Uri constructor
            // throw.
            return new Uri(baseAddressValue.Value<string>());
        }

        public async Task<Package> FindPackageAsync(string packageId, SemVersion version)
        {
            if (version == null) throw new ArgumentNullException(nameof(version));
            if (string.IsNullOrWhiteSpace(packageId))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

            var registrationsBaseUrl = await GetBaseAddressAsync(RegistrationsBaseUrlResourceType, RegistrationsBaseUrlFallbackResourceType);

            // A slash is appended before the relative part so the base's last path segment is
            // kept. For example, id "Seq.App.Foo" with version text 1.2.3 gives
            // <base>/seq.app.foo/1.2.3.json.
            var registrationUri = new UriBuilder(registrationsBaseUrl);
            if (!registrationUri.Path.EndsWith("/")) registrationUri.Path += "/";
            registrationUri.Path += $"{packageId.ToLowerInvariant()}/{version}.json";

            var registration = await JsonAsync(HttpMethod.Get, registrationUri.Uri);

            string iconUrl;
            string licenseUrl;
            string authors;

            // This branch costs a second request; authors, iconUrl and licenseUrl then come from
            // the catalog entry instead of the leaf.
            if (registration.TryGetValue("catalogEntry", out var catalogEntry))
            {
                // It seems as though the RegistrationsBaseUrl resource now points to a non-existent resource; so
                // we are getting more properly redirected via the catalog entry.
                var catalogEntryUri = new Uri(catalogEntry.Value<string>());
                var catalogEntryJson = await JsonAsync(HttpMethod.Get, catalogEntryUri);

                // Absent properties give null through the ?. operator instead of throwing.
                authors = catalogEntryJson.GetValue("authors")?.Value<string>();
                iconUrl = catalogEntryJson.GetValue("iconUrl")?.Value<string>();
                licenseUrl = catalogEntryJson.GetValue("licenseUrl")?.Value<string>();
            }
            else
            {
                // Okay; seem to have gotten the registration payload, so try fetching the properties from that
                iconUrl = registration.GetValue("iconUrl")?.Value<string>();
                authors = registration.GetValue("authors")?.Value<string>();
                licenseUrl = registration.GetValue("licenseUrl")?.Value<string>();
            }

            Uri contentUrl;
            // packageContent from the leaf is preferred. Otherwise the address is built under
            // PackageBaseAddress, for example <base>/seq.app.foo/1.2.3/seq.app.foo.1.2.3.nupkg,
            // which costs another service index request.
            if (registration.TryGetValue("packageContent", out var packageContent))
            {
                contentUrl = new Uri(packageContent.Value<string>());
            }
            else
            {
                var packageBaseAddress = await GetBaseAddressAsync(PackageBaseAddressResourceType, null);
                var contentUri = new UriBuilder(packageBaseAddress);
                if (!contentUri.Path.EndsWith("/")) contentUri.Path += "/";
                contentUri.Path += $"{packageId.ToLowerInvariant()}/{version}/{packageId.ToLowerInvariant()}.{version}.nupkg";
                contentUrl = contentUri.Uri;
            }
            
            // Authors is always a one-element array, holding an empty string when none was found.
            // Blank icon or license URLs become null, but non-blank ones must parse as absolute
            // URIs.
            return new Package
            {
                Id = packageId,
                Version = version,
                Authors = new [] { authors ?? "" },
                IconUrl = string.IsNullOrWhiteSpace(iconUrl) ? null : new Uri(iconUrl),
                LicenseUrl = string.IsNullOrWhiteSpace(licenseUrl) ? null : new Uri(licenseUrl),
                ContentUrl = contentUrl,
            };
        }

        /// <summary>
        /// Reads the registration index at &lt;base&gt;/&lt;lowercase id&gt;/index.json and returns
        /// the "upper" bound of its first page.
        /// </summary>
        public async Task<SemVersion> FindLatestVersionAsync(string packageId)
        {
            if (string.IsNullOrWhiteSpace(packageId))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

            var registrationsBaseUrl = await GetBaseAddressAsync(RegistrationsBaseUrlResourceType, RegistrationsBaseUrlFallbackResourceType);

            var indexUri = new UriBuilder(registrationsBaseUrl);
            if (!indexUri.Path.EndsWith("/")) indexUri.Path += "/";
            indexUri.Path += $"{packageId.ToLowerInvariant()}/index.json";

            var index = await JsonAsync(HttpMethod.Get, indexUri.Uri);

            if (!index.TryGetValue("items", out var items) ||
                !(items is JArray itemsArray))
                throw new InvalidDataException("The package index did not respond with the expected JSON schema.");

            // An empty "items" array means the feed knows no versions of the package, and this
            // throws instead of returning null.
            var firstPage = itemsArray.OfType<JObject>().FirstOrDefault();
            if (firstPage == null) throw new InvalidDataException("The package feed does not contain any versions of the specified package.");

            // Pages can theoretically have "@id" links that we can chase; but it's to do some additional
            // testing against NuGet feeds to figure out what that'll look like in practice; so long as we get the results
            // with a single request here for now.

            if (!firstPage.TryGetValue("upper", out var version))
                throw new InvalidDataException("The package version is not as expected.");

            // A parse failure becomes InvalidDataException; the method never returns null.
            if (!SemVersion.TryParse(version.Value<string>(), out var latest, false))
                throw new InvalidDataException("The latest package version could not be parsed.");

            return latest;
        }

        public async Task<Stream> GetContentAsync(Package package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            // The content response's status is checked here, as in JsonAsync.
            return await RequestAsync(HttpMethod.Get, package.ContentUrl, async response =>
            {
                response.EnsureSuccessStatusCode();
                // Not lazy; this buffers the whole package in memory
                return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            });
        }

        /// <summary>
        /// The whole body is read as a string and must begin with "{". An HTML page or a JSON array
        /// from a wrong URL therefore fails with a readable message instead of a deserializer
        /// error. Leading whitespace also fails this check.
        /// </summary>
        async Task<JObject> JsonAsync(HttpMethod method, Uri absoluteUrl)
        {
            return await RequestAsync(method, absoluteUrl, async response =>
            {
                response.EnsureSuccessStatusCode();

                var typeCheck = await response.Content.ReadAsStringAsync();
                if (!typeCheck.StartsWith("{"))
                    throw new InvalidDataException("The package feed did not respond with JSON as expected; check the feed URL.");

                return JsonConvert.DeserializeObject<JObject>(typeCheck);
            });
        }

        /// <summary>
        /// The callback must finish reading the response before it returns, because the response is
        /// disposed right afterwards. GetContentAsync does this by copying the bytes into a
        /// MemoryStream. SendAsync does not throw on error statuses, so each callback checks the
        /// status itself.
        /// </summary>
        async Task<T> RequestAsync<T>(HttpMethod method, Uri absoluteUrl, Func<HttpResponseMessage, Task<T>> withResponse)
        {
            using (var request = new HttpRequestMessage(method, absoluteUrl))
            using (var response = await _client.SendAsync(request))
            {
                return await withResponse(response);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
