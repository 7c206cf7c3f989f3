/*
 * Talks to a NuGet v2 feed over HTTP, which answers in Atom/OData XML, to look up one package
 * version, find a package's highest version and download a package's content. All requests go
 * through RequestAsync, which sets the user agent, logs the call and hands the response to a
 * callback before the response is disposed. XmlAsync adds a status check, a size limit and parsing
 * on top of that. It wraps the parsed document in the dynamic Xml type so callers can walk
 * elements by member access. One HttpClient, built from the feed's credentials and base address,
 * serves every call until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Seq.Engine;
using Seq.Util.SemVer;
using Seq.Util.Http;
using Seq.Web;
using Serilog;

namespace Seq.Features.Installation.Nuget;

public sealed class PackageRepositoryV2 : IPackageRepository
{
    readonly HttpClient _client;

    public PackageRepositoryV2(Feed feed)
    {
        _client = new HttpClient(HttpStack.CreateMessageHandler(feed.Credentials));
        var location = feed.Location.ToString();
        // The trailing slash matters because commands are resolved relative to this base; without
        // it a base ending in /api/v2 would resolve Packages(...) to /api/Packages(...) and drop
        // the last segment.
        if (!location.EndsWith('/')) location += "/";
        _client.BaseAddress = new Uri(location);
    }

    public async Task<Package> FindPackageAsync(string packageId, SemanticVersion version)
    {
        if (version == null) throw new ArgumentNullException(nameof(version));
        if (string.IsNullOrWhiteSpace(packageId)) throw new ArgumentException("Value cannot be null or whitespace.", "packageId");

        var command = $"Packages(Id='{packageId}',Version='{version}')";

        dynamic xml = await XmlAsync(HttpMethod.Get, new Uri(_client.BaseAddress, command));
        // Members that don't match a child element or attribute resolve to null instead of
        // throwing, so a missing IconUrl, for example, reaches ToUri as null and comes back as
        // null.
        dynamic entry = xml.entry;

        return new Package
        {
            Id = packageId,
            Version = version,
            Authors = [entry.author],
            IconUrl = ToUri(entry.properties.IconUrl),
            LicenseUrl = ToUri(entry.properties.LicenseUrl),
            ContentUrl = ToUri(entry.content.src)
        };
    }

    public async Task<SemanticVersion> FindLatestVersionAsync(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId)) throw new ArgumentException("Value cannot be null or whitespace.", "packageId");

        SemanticVersion? latest = null;
        var pageOffset = 0;

        bool hasMore;
        do
        {
            var command = "FindPackagesById()?id='" + packageId + "'";
            // Pages are requested 100 entries at a time. With 230 versions the requests use skip
            // 0, 100 and 200 and get 100, 100 and 30 entries, so the loop ends after the third
            // page.
            var skip = 100 * pageOffset;
            if (skip != 0) command = command + "&$skip=" + skip.ToString(CultureInfo.InvariantCulture);

            dynamic xml = await XmlAsync(HttpMethod.Get, new Uri(_client.BaseAddress, command));

            // The feed element also has non-entry children, so only entry elements are kept.
            var entries = ((IEnumerable<dynamic>)xml.feed).Where(f => f.Name == "entry").ToList();

            // This is null when the page is empty, which happens when the previous page was
            // exactly full.
            var versionInPageResult = entries.Select(e => SemanticVersion.Parse((string)e.properties.Version)).OrderByDescending(v => v).FirstOrDefault();

            // An empty page never replaces a version already found. If every page is empty, latest
            // stays null and the not-found exception below is thrown.
            if (latest == null || (versionInPageResult != null && versionInPageResult > latest))
            {
                latest = versionInPageResult;
            }

            hasMore = entries.Count == 100;
            pageOffset++;
        }
        while (hasMore);

        if (latest == null)
        {
            throw new SeqUserException("A package with id '" + packageId + "' was not found in the feed.");
        }

        return latest;
    }

    public async Task<Stream> GetContentAsync(Package package)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));

        // The whole body is buffered into memory because the response is disposed once this
        // callback returns. A non-success status throws from EnsureSuccessStatusCode.
        var response = await RequestAsync(HttpMethod.Get, package.ContentUrl.ToString(), async response =>
        {
            response.EnsureSuccessStatusCode();
            var data = await response.Content.ReadAsByteArrayAsync();
            return new MemoryStream(data);
        });

        return response;
    }

    async Task<dynamic> XmlAsync(HttpMethod method, string uri)
    {
        var xml = await RequestAsync<Xml>(method, uri, async response =>
        {
            // Any non-success status is reported as BadRequest, with the remote code and reason
            // carried only in the message.
            if (!response.IsSuccessStatusCode)
                throw new BadRequestException(
                    $"The request to the remote package repository failed; the remote server returned status code {(int)response.StatusCode}/{response.ReasonPhrase}.", HttpStatusCode.BadRequest);

            // XDocument.Load() and XElement.Load() suffer from issues resolving
            // the encoding of the underlying content.
            // See: http://stackoverflow.com/questions/3132926
            string str = await response.Content.ReadAsStringAsync();

            // The check counts characters of the already-read string, not bytes on the wire.
            if (str.Length > XDocumentLengthLimit)
            {
                throw new InvalidOperationException($"The retrieved XML document is larger than the internal fixed limit of {XDocumentLengthLimit} bytes.");
            }

            var document = XDocument.Parse(str);

            return new Xml(document);
        });

        return xml;
    }

    Task<dynamic> XmlAsync(HttpMethod method, Uri uri)
    {
        return XmlAsync(method, uri.ToString());
    }

    async Task<T> RequestAsync<T>(HttpMethod method, string uri, Func<HttpResponseMessage, Task<T>> withResponse)
    {
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.UserAgent.Clear();
        request.Headers.UserAgent.Add(Program.UserAgent);

        Log.ForContext<PackageRepositoryV2>().Information("NuGet v2 {Method} {Uri}", request.Method, request.RequestUri);

        // The response is disposed after the callback's task completes, so callbacks must finish
        // reading the content before they return.
        using var response = await _client.SendAsync(request);
        return await withResponse(response);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    // The maximum allowable size of XML documents retrieved from NuGet feeds.
    const int XDocumentLengthLimit = 100_000_000; // 100 MB

    internal static Uri? ToUri(string? maybeNullUri)
    {
        // Null or blank input gives null. Other text is trimmed first, and malformed text throws
        // UriFormatException.
        return string.IsNullOrWhiteSpace(maybeNullUri) ? null : new Uri(maybeNullUri.Trim());
    }

    /// <summary>
    /// Wraps either a whole document, which has no root so Name, Value and attribute lookup are
    /// null, or a single element, exposing its children for dynamic navigation and enumeration.
    /// </summary>
    class Xml : DynamicObject, IEnumerable<Xml>
    {
        readonly XElement? _root;
        readonly IEnumerable<XElement> _elements;

        public Xml(XDocument document)
        {
            _elements = document.Elements();
        }

        Xml(XElement element)
        {
            _root = element;
            _elements = element.Elements();
        }

        public string? Name => _root?.Name.LocalName;

        public string? Value => _root?.Value;

        IEnumerable<Xml> Elements => _elements.Select(e => new Xml(e));

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            // If there's an element with a matching name, return it.
            var element = _elements.SingleOrDefault(e => e.Name.LocalName == binder.Name);
            if (element != null)
            {
                result = new Xml(element);
                return true;
            }

            // Otherwise return any attribute of the same name.
            var attribute = _root?.Attributes().SingleOrDefault(a => a.Name.LocalName == binder.Name);
            if (attribute != null)
            {
                result = attribute.Value;
                return true;
            }

            // Not found.
            result = null;
            // Returning true with a null result makes unknown members read as null instead of
            // raising a binder exception.
            return true;
        }

        IEnumerator<Xml> IEnumerable<Xml>.GetEnumerator()
        {
            return Elements.GetEnumerator();
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return Elements.GetEnumerator();
        }

        /// <summary>
        /// Returns the element's text; for the document-level wrapper this is null.
        /// </summary>
        public static implicit operator string(Xml x) => x.Value!;
    }
}
