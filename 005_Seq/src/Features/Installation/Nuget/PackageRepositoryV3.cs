/*
 * Reads package metadata and content from a NuGet v3 feed over HTTP, using the feed's credentials
 * and accepting gzip or deflate responses. Every lookup starts by fetching the feed's service
 * index and choosing a resource of the needed type. Registration pages under the registrations
 * base address are then searched by version range, and a page's items are fetched separately when
 * they are not inlined. FindPackageAsync merges the matching registration leaf with its catalog
 * entry, preferring catalog values, and works out the .nupkg address. All requests pass through
 * RequestAsync, and the service index is fetched again for every lookup.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Seq.Util.Http;
using Seq.Util.SemVer;

namespace Seq.Features.Installation.Nuget;

public sealed class PackageRepositoryV3 : IDisposable, IPackageRepository
{
    /// <summary>
    /// Owned by this instance and released in Dispose; its handler is built from the feed
    /// credentials, so every request goes out through it.
    /// </summary>
    readonly HttpClient _client;
    /// <summary>
    /// The feed location as configured; GetBaseAddressAsync may also retry it with index.json
    /// appended.
    /// </summary>
    readonly Uri _baseAddress;

    const string RegistrationsBaseUrlResourceType = "RegistrationsBaseUrl";
    const string PackageBaseAddressResourceType = "PackageBaseAddress";

    public PackageRepositoryV3(Feed feed)
    {
        if (feed == null)
            throw new ArgumentNullException(nameof(feed));
        
        _client = new HttpClient(HttpStack.CreateMessageHandler(feed.Credentials, DecompressionMethods.GZip | DecompressionMethods.Deflate));
        _baseAddress = feed.Location;
    }

    /// <summary>
    /// Finds the registration leaf for the exact version, then tries the leaf's catalog entry for
    /// authors, icon and license URLs, keeping registration values only where the catalog gave
    /// none.
    /// </summary>
    public async Task<Package> FindPackageAsync(string packageId, SemanticVersion version)
    {
        if (version == null)
            throw new ArgumentNullException(nameof(version));
        if (string.IsNullOrWhiteSpace(packageId))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));

        var registration = await FindExactVersionAsync(packageId, version);

        string? iconUrl = null, authors = null, licenseUrl = null;
            
        // The catalog entry is fetched through TryJsonAsync, so a failed fetch is swallowed and
        // the registration fallbacks below supply the values.
        if (registration.TryGetValue("catalogEntry", out JToken? catalogEntryValue)
            && catalogEntryValue is JObject catalogEntry)
        {
            var catalogEntryUri = catalogEntry.GetValue("@id") ?? throw new InvalidOperationException("Catalog entry has no `@id`.");
            var catalogEntryId = new Uri(catalogEntryUri.Value<string>() ?? throw new InvalidOperationException("Catalog `@id` is not a string."));
            
            var tryJson = await TryJsonAsync(HttpMethod.Get, catalogEntryId);
            if (tryJson.TryGetValue(out var package)
                && package != null)
            {
                TryGetString(package, "authors", out authors);
                TryGetString(package, "iconUrl", out iconUrl);
                TryGetString(package, "licenseUrl", out licenseUrl);
            }
        }

        // fallback to using the registration data

        if (TryGetString(registration, "authors", out var authorsFromRegistration)
            && authors == null)
            authors = authorsFromRegistration;

        if (TryGetString(registration, "iconUrl", out var iconUrlFromRegistration)
            && iconUrl == null)
            iconUrl = iconUrlFromRegistration;

        if (TryGetString(registration, "licenseUrl", out var licenseUrlFromRegistration)
            && licenseUrl == null)
            licenseUrl = licenseUrlFromRegistration;

        Uri contentUri;
        
        // A packageContent URL in the leaf is used as is. Otherwise the address is built from the
        // PackageBaseAddress resource as base/id/version/id.version.nupkg with the id lower-cased.
        // For example, base path /flat, id Seq.App.X and a version formatting as 1.2.0 give
        // /flat/seq.app.x/1.2.0/seq.app.x.1.2.0.nupkg.
        if (TryGetString(registration, "packageContent", out var packageContentFromRegistration))
        {
            contentUri = new Uri(packageContentFromRegistration!);
        }
        else
        {
            var baseAddress = await GetBaseAddressAsync(PackageBaseAddressResourceType);
            
            var nupkgUriBuilder = new UriBuilder(baseAddress);
            // Without the trailing slash the appended segment would fuse with the last one,
            // turning /flat into /flatseq.app.x/...
            if (!nupkgUriBuilder.Path.EndsWith('/')) nupkgUriBuilder.Path += "/";
            nupkgUriBuilder.Path += $"{packageId.ToLowerInvariant()}/{version}/{packageId.ToLowerInvariant()}.{version}.nupkg";
            contentUri = nupkgUriBuilder.Uri;
        }

        // Authors becomes a one-element array holding the authors string, or an empty string when
        // neither source gave one. Blank icon or license URLs become null, while a non-blank one
        // that is not a valid absolute URI makes new Uri throw.
        return new Package
        {
            Id = packageId,
            Version = version,
            Authors = [authors ?? ""],
            IconUrl = string.IsNullOrWhiteSpace(iconUrl) ? null : new Uri(iconUrl),
            LicenseUrl = string.IsNullOrWhiteSpace(licenseUrl) ? null : new Uri(licenseUrl),
            ContentUrl = contentUri
        };
    }

    /// <summary>
    /// Each registration page covers a version range, so the highest page upper bound is the newest
    /// version listed. With no pages, MaxBy yields null and the lookup throws.
    /// </summary>
    public async Task<SemanticVersion> FindLatestVersionAsync(string packageId)
    {
        var pages = await GetRegistrationPages(packageId);
        return pages.Select(page => GetSemVersion(page, "upper")).MaxBy(version => version) ??
               throw new InvalidDataException($"The NuGet feed didn't include any versions of `{packageId}`.");
    }

    /// <summary>
    /// Returns the registration leaf whose catalogEntry version equals the requested version, after
    /// locating the page whose range contains it.
    /// </summary>
    async Task<JObject> FindExactVersionAsync(string packageId, SemanticVersion version)
    {
        var pages = await GetRegistrationPages(packageId);

        // Ranges are inclusive and the first containing page wins. For example, version 1.5.0
        // against pages 1.0.0–1.4.0 and 1.4.1–2.0.0 selects the second page. The projection is
        // lazy, so a page with a missing or unparseable bound throws only if it is reached before
        // a match.
        var match = pages.Select(page =>
            {
                TryGetString(page, "@id", out var url);

                JArray? items = null;
                if (page.TryGetValue("items", out var itemsValue)
                    && itemsValue is JArray itemsArray)
                    items = itemsArray;

                return new { upper = GetSemVersion(page, "upper"), lower = GetSemVersion(page, "lower"), url, items };
            })
            .FirstOrDefault(page => version >= page.lower && version <= page.upper)
            ?? throw new InvalidDataException($"The NuGet feed didn't include a version of `{packageId}` matching `{version}` in its registration pages.");
        
        var items = match.items;

        // When a page in the index carries no items array, it is fetched from its @id to get its
        // leaves.
        if (items == null)
        {
            var page = await JsonAsync(HttpMethod.Get, new Uri(match.url!));
            if (page.TryGetValue("items", out var itemsValue)
                && itemsValue is JArray itemsArray)
            {
                items = itemsArray;
            }
            else
            {
                throw new InvalidDataException("The package page could not be parsed.");
            }
        }

        // Items are checked in order. An item without an object catalogEntry throws at once, even
        // if a later item would match.
        var data = items
            .OfType<JObject>() 
            .FirstOrDefault(item =>
            {
                if (item.TryGetValue("catalogEntry", out var catalogEntryValue)
                    && catalogEntryValue is JObject catalogEntry)
                    return GetSemVersion(catalogEntry, "version") == version;
                
                throw new InvalidDataException("The package does not contain a valid catalog entry.");
            }) ?? throw new InvalidDataException($"The NuGet feed didn't include a version of `{packageId}` matching `{version}`.");
        
        return data;
    }
    
    /// <summary>
    /// Downloads from the ContentUrl that FindPackageAsync worked out.
    /// </summary>
    public async Task<Stream> GetContentAsync(Package package)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        
        return await RequestAsync(HttpMethod.Get, package.ContentUrl, async response =>
        {
            // The body is buffered fully because the response is disposed when RequestAsync
            // returns, and a stream over it would no longer be readable. An error status code
            // throws rather than being returned as content.
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsByteArrayAsync();
            return new MemoryStream(content);
        });
    }

    async Task<Uri> GetBaseAddressAsync(string resourceTypeName)
    {
        JObject? serviceIndex = null;
        try
        {
            serviceIndex = await JsonAsync(HttpMethod.Get, _baseAddress);
        }
        catch (Exception ex)
        {
            // Feeds will sometimes advertise base addresses as ending in index.json, when in fact they should be:
            //   https://example.com/base/index.json instead of https://example.com/base
            
            // If the failed load is already exactly the address with index.json, don't speculate any further.
            if (_baseAddress.AbsolutePath.EndsWith("index.json", StringComparison.Ordinal))
                throw;
            
            // Speculatively retry without this annoying convention.
            Log.Information("The original request for {FeedLocation} failed; speculatively trying the `index.json` variant", _baseAddress);
            // Captured so that if the retry also fails, the first failure is rethrown with its
            // original stack trace instead of the retry's exception.
            var dispatchInfo = ExceptionDispatchInfo.Capture(ex);

            var builder = new UriBuilder(_baseAddress);
            if (!builder.Path.EndsWith('/')) builder.Path += "/";
            builder.Path += "index.json";

            try
            {
                serviceIndex = await JsonAsync(HttpMethod.Get, builder.Uri);
                Log.Information("The speculative retry worked; the feed location {FeedLocation} should be updated to include a trailing `index.json`", _baseAddress);
            }
            catch
            {
                // Throw never returns, so after the catch serviceIndex is always set, which the
                // null-forgiving access below depends on.
                dispatchInfo.Throw();
            }
        }

        if (serviceIndex!.TryGetValue("resources", out JToken? resources)
            && resources is JArray resourcesArray)
        {
            return resourcesArray
                .Select(resource =>
                {
                    // A @type such as RegistrationsBaseUrl/3.6.0 splits into type and version. A
                    // value without exactly one slash, or whose version part does not parse,
                    // becomes a default Resource whose null Version fails the filter below. Among
                    // RegistrationsBaseUrl/3.4.0 and RegistrationsBaseUrl/3.6.0, the 3.6.0 entry
                    // is chosen.
                    var resourceParts = ((string)resource["@type"]!).Split('/');
                    if (resourceParts.Length != 2) return default;
                    
                    var (resourceType, versionString) = (resourceParts[0], resourceParts[1]);

                    if (!SemanticVersion.TryParse(versionString, out var version)) return default!;
                    return new Resource
                    {
                        Value = (string)resource["@id"]!,
                        Type = resourceType,
                        Version = version
                    };
                })
                .Where(resource => resource.Version?.Major < 4 && resource.Type == resourceTypeName) // look for only v3 base addresses (4 is vNext)
                .OrderByDescending(resource => resource.Version)
                .Select(resource => new Uri(resource.Value))
                .FirstOrDefault() ?? throw new InvalidDataException($"The NuGet feed didn't advertise any valid `{resourceTypeName}` resources.");
        }
        
        throw new InvalidDataException("The package feed did not respond with the expected JSON schema.");
    }

    /// <summary>
    /// Loads the package's registration index and returns its page objects, dropping any non-object
    /// items.
    /// </summary>
    async Task<IEnumerable<JObject>> GetRegistrationPages(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(packageId));
        
        var baseAddress = await GetBaseAddressAsync(RegistrationsBaseUrlResourceType);

        var builderForIndex = new UriBuilder(baseAddress);

        // Enforce trailing slash to hackily arrange for proper URL relativization
        if (!builderForIndex.Path.EndsWith('/')) builderForIndex.Path += "/";
        
        // The id is lower-cased, so base path /reg with id Seq.App.X gives
        // /reg/seq.app.x/index.json.
        builderForIndex.Path += packageId.ToLowerInvariant() + "/index.json";

        var packageIndex = await JsonAsync(HttpMethod.Get, builderForIndex.Uri);

        if (packageIndex.TryGetValue("items", out var itemsValue)
            && itemsValue is JArray itemsArray)
        {
            return itemsArray.OfType<JObject>();
        }

        throw new InvalidDataException("The package index did not respond with the expected JSON schema.");
    }

    /// <summary>
    /// Fails on an error status code, and also on a body that does not begin with '{'. That covers
    /// an HTML page returned with a success status, and a body with leading whitespace.
    /// </summary>
    async Task<JObject> JsonAsync(HttpMethod method, Uri absoluteUrl)
    {
        return await RequestAsync(method, absoluteUrl, async response =>
        {
            response.EnsureSuccessStatusCode();
            
            var content = await response.Content.ReadAsStringAsync();

            if (!content.StartsWith('{'))
                throw new InvalidDataException("The package feed did not respond with JSON as expected; check the feed URL.");
            
            return JsonConvert.DeserializeObject<JObject>(content)!;
        });
    }

    /// <summary>
    /// Pairs a success flag with the parsed object so the caller can branch on whether an optional
    /// fetch worked without catching exceptions itself.
    /// </summary>
    readonly struct TryJsonResult
    {
        readonly bool _success;
        readonly JObject? _value;

        public TryJsonResult(bool success, JObject? value)
        {
            _success = success;
            _value = value;
        }

        public bool TryGetValue(out JObject? value)
        {
            if (!_success)
            {
                value = null;
                return false;
            }
            
            value = _value;
            return true;
        }
    }

    /// <summary>
    /// Every exception from the request, status check or parse is turned into a failed result. Only
    /// the catalog entry fetch uses this.
    /// </summary>
    async Task<TryJsonResult> TryJsonAsync(HttpMethod method, Uri absoluteUrl)
    {
        try
        {
            var result = await JsonAsync(method, absoluteUrl);
            return new TryJsonResult(true, result);
        }
        catch
        {
            return new TryJsonResult(false, null);
        }
    }

    /// <summary>
    /// The request and response are disposed when this method returns, so withResponse must finish
    /// reading the body before its task completes. The user agent is replaced with the program's
    /// own value on every request, and each request is logged.
    /// </summary>
    async Task<T> RequestAsync<T>(HttpMethod method, Uri absoluteUrl, Func<HttpResponseMessage, Task<T>> withResponse)
    {
        using var request = new HttpRequestMessage(method, absoluteUrl);
        request.Headers.UserAgent.Clear();
        request.Headers.UserAgent.Add(Program.UserAgent);

        Serilog.Log.ForContext<PackageRepositoryV3>()
            .Information("NuGet v3 {Method} {Uri}", request.Method, request.RequestUri!);

        using var response = await _client.SendAsync(request);
        return await withResponse(response);
    }

    /// <summary>
    /// A missing, non-string or unparseable version throws InvalidDataException, which aborts the
    /// whole lookup.
    /// </summary>
    static SemanticVersion GetSemVersion(JObject token, string name)
    {
        if (!token.TryGetValue(name, out var versionValue)
            || versionValue.Type != JTokenType.String)
        {
            throw new InvalidDataException("The package version property was not found.");
        }

        if (!SemanticVersion.TryParse((string)versionValue!, out var semVer))
        {
            throw new InvalidDataException("The package version could not be parsed.");
        }

        return semVer;
    }
    
    /// <summary>
    /// Values that are not strings, such as JSON null, numbers or objects, count as absent and give
    /// null and false.
    /// </summary>
    static bool TryGetString(JObject token, string name, out string? prop)
    {
        if (token.TryGetValue(name, out var propertyValue)
            && propertyValue.Type == JTokenType.String)
        {
            prop = (string)propertyValue!;
            return true;
        }

        prop = null;
        return false;
    }

    struct Resource
    {
        public SemanticVersion Version { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public void Dispose() => _client.Dispose();
}
