using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Engine.Time;
using Seq.Features.Certificates;
using Seq.Features.Flags;
using Seq.Features.Telemetry;
using Seq.ServiceProcess;
using Seq.Web.Host;

namespace Seq.Tests.Web;

/// <summary>
/// The server as AspNetCoreBootstrapper builds it, listening on a loopback port over a fresh
/// storage folder.
/// </summary>
public sealed class WebHostTests : IDisposable
{
    readonly string _storagePath = Directory.CreateTempSubdirectory("seq-web-").FullName;
    readonly ServerService _server;
    readonly HttpClient _http;

    public WebHostTests()
    {
        var listenUri = $"http://localhost:{FreeLoopbackPort()}";
        var layout = new StorageLayout(_storagePath);
        var config = new SeqConfig();
        config.Api.ListenUris = [listenUri];
        config.Storage.SecretKeyBytes = RandomNumberGenerator.GetBytes(32);

        _server = AspNetCoreBootstrapper.BuildServer("seq-web-tests", layout, config,
            new TelemetryClient(listenUri, SystemClock.Instance),
            new FilesystemCertificateStore(config.Certificates, layout.DefaultCertificatesPath),
            new NoFeatureFlags());
        _server.Start();

        _http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };
        WaitUntil(() => _http.GetAsync("health").Result.StatusCode == HttpStatusCode.OK);
    }

    [Fact]
    public async Task ApiRootListsTheResourceGroups()
    {
        var root = JObject.Parse(await _http.GetStringAsync("api"));

        var links = (JObject)root["Links"]!;
        Assert.Equal("api/events/resources", (string?)links["EventsResources"]);
        Assert.Equal("api/signals/resources", (string?)links["SignalsResources"]);
    }

    [Fact]
    public async Task IngestedClefEventsAreFoundByASearch()
    {
        var clef = """
            {"@t":"2026-01-01T10:00:00Z","@mt":"Order {OrderId} placed","OrderId":"web-1"}
            {"@t":"2026-01-01T10:00:01Z","@mt":"Order {OrderId} placed","OrderId":"web-2"}
            """;
        var ingest = await _http.PostAsync("ingest/clef", new StringContent(clef, Encoding.UTF8, "application/vnd.serilog.clef"));
        Assert.Equal(HttpStatusCode.Created, ingest.StatusCode);

        JArray found = [];
        WaitUntil(() =>
        {
            found = JArray.Parse(_http.GetStringAsync("api/events?filter=" + Uri.EscapeDataString("OrderId = 'web-2'")).Result);
            return found.Count > 0;
        });

        var evt = Assert.Single(found);
        Assert.Equal("web-2", (string?)evt["Properties"]!.Single(p => (string?)p["Name"] == "OrderId")["Value"]);
    }

    [Fact]
    public async Task ARequestWithoutThePermissionIsRefused()
    {
        var created = await _http.PostAsync("api/apikeys", new StringContent(
            """{"Title":"Ingest only","AssignedPermissions":["Ingest"]}""", Encoding.UTF8, "application/json"));
        created.EnsureSuccessStatusCode();
        var token = (string?)JObject.Parse(await created.Content.ReadAsStringAsync())["Token"];

        var read = new HttpRequestMessage(HttpMethod.Get, "api/events");
        read.Headers.Add("X-Seq-ApiKey", token);

        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(read)).StatusCode);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Stop();
        _server.Dispose();
        Directory.Delete(_storagePath, true);
    }

    static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The server did not reach the expected state.");
            Thread.Sleep(100);
        }
    }

    sealed class NoFeatureFlags : IFeatureFlags
    {
        public IEnumerable<FeatureFlag> Enabled => [];
        public bool IsEnabled(FeatureFlag flag) => false;
    }
}
