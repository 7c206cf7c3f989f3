using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Encoding = System.Text.Encoding;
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
/// storage folder (one per process: a node's storage starts once), and the `run` command's server.
/// They open native stores and start the program in child processes, so they run apart.
/// </summary>
[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public sealed class WebHostTests : IClassFixture<WebHostTests.Server>
{
    readonly HttpClient _http;

    public WebHostTests(Server server) => _http = server.Http;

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
        await Ingest(_http, "web-1", "web-2");

        var found = await Search(_http, "OrderId = 'web-2'", 1);

        Assert.Equal(["web-2"], found);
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

    [Fact]
    public async Task TheRunCommandsServerFindsWhatItStoredAfterARestart()
    {
        var storage = Directory.CreateTempSubdirectory("seq-run-").FullName;
        try
        {
            var listenUri = $"http://127.0.0.1:{FreeLoopbackPort()}";
            using var http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };

            using (Run(storage, listenUri, http))
            {
                await Ingest(http, "run-1", "run-2", "run-1");
                Assert.Equal(["run-1", "run-1"], await Search(http, "OrderId = 'run-1'", 2));
            }

            using (Run(storage, listenUri, http))
                Assert.Equal(["run-1", "run-1"], await Search(http, "OrderId = 'run-1'", 2));
        }
        finally
        {
            Directory.Delete(storage, true);
        }
    }

    [Fact]
    public async Task AnErrorLoggedByTheRunCommandsServerReachesTheTelemetryServer()
    {
        var storage = Directory.CreateTempSubdirectory("seq-run-").FullName;
        using var telemetry = new HttpListener { Prefixes = { $"http://127.0.0.1:{FreeLoopbackPort()}/" } };
        telemetry.Start();
        try
        {
            var listenUri = $"http://127.0.0.1:{FreeLoopbackPort()}";
            using var http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };

            using (Run(storage, listenUri, http, telemetry.Prefixes.Single()))
            {
                (await http.PutAsync("api/settings/internalerrorreporting", new StringContent(
                    """{"InternalErrorReportingEnabled":true}""", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
                Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync("api/events?fromDateUtc=never")).StatusCode);

                string body;
                do
                {
                    var context = await telemetry.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                    Assert.Equal("/ingest/clef", context.Request.Url!.AbsolutePath);
                    body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    context.Response.StatusCode = (int)HttpStatusCode.Created;
                    context.Response.Close();
                } while (!body.Contains("System.FormatException"));
                Assert.Contains("\"@l\":\"Error\"", body);
            }
        }
        finally
        {
            Directory.Delete(storage, true);
        }
    }

    [Fact]
    public async Task TheDiagnosticReportHoldsASectionFromEachRegisteredReporter()
    {
        var report = (await _http.GetStringAsync("api/diagnostics/report")).ReplaceLineEndings("\n");

        Assert.StartsWith("====================\nSeq Diagnostic Report", report);
        foreach (var section in new[] { "System", "Server Configuration", "Usage Statistics", "Cluster", "Garbage Collector" })
            Assert.Contains($". {section}\n", report);
    }

    [Fact]
    public async Task TheClusterApiListsTheSingleNodeAsLeading()
    {
        var node = Assert.Single(JArray.Parse(await _http.GetStringAsync("api/cluster")));

        Assert.True((bool?)node["IsLeading"]);
        Assert.Equal("""{"status":"healthy","description":"The Seq cluster is healthy."}""", await _http.GetStringAsync("health/cluster"));
    }

    static async Task Ingest(HttpClient http, params string[] orderIds)
    {
        var clef = string.Join("\n", orderIds.Select((id, i) =>
            $$"""{"@t":"2026-01-01T10:00:0{{i}}Z","@mt":"Order {OrderId} placed","OrderId":"{{id}}"}"""));
        var ingest = await http.PostAsync("ingest/clef", new StringContent(clef, Encoding.UTF8, "application/vnd.serilog.clef"));
        Assert.Equal(HttpStatusCode.Created, ingest.StatusCode);
    }

    /// <summary>
    /// The order ids of the events that the filter finds, once at least the expected number are.
    /// </summary>
    static async Task<string?[]> Search(HttpClient http, string filter, int expected)
    {
        JArray found = [];
        await WaitUntil(async () =>
        {
            found = JArray.Parse(await http.GetStringAsync("api/events?filter=" + Uri.EscapeDataString(filter)));
            return found.Count >= expected;
        });
        return found.Select(e => (string?)e["Properties"]!.Single(p => (string?)p["Name"] == "OrderId")["Value"]).ToArray();
    }

    /// <summary>
    /// Starts `seq run` as a user would and stops it as a service manager does, with SIGTERM.
    /// </summary>
    static IDisposable Run(string storage, string listenUri, HttpClient http, string? telemetryServerUrl = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Seq.dll"));
        start.ArgumentList.Add("run");
        start.ArgumentList.Add($"--storage={storage}");
        start.ArgumentList.Add($"--listen={listenUri}");
        start.Environment["SEQ_FIRSTRUN_NOAUTHENTICATION"] = "true";
        start.Environment["SEQ_DIAGNOSTICS_TELEMETRYSERVERURL"] = telemetryServerUrl ?? listenUri;
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitUntil(async () => !process.HasExited && await IsHealthy(http)).Wait();
        return new Stop(process);
    }

    sealed class Stop(Process process) : IDisposable
    {
        public void Dispose()
        {
            Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();
            if (!process.WaitForExit(30_000))
                process.Kill();
            process.Dispose();
        }
    }

    static async Task<bool> IsHealthy(HttpClient http)
    {
        try { return (await http.GetAsync("health")).StatusCode == HttpStatusCode.OK; }
        catch (HttpRequestException) { return false; }
    }

    static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static async Task WaitUntil(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The server did not reach the expected state.");
            await Task.Delay(100);
        }
    }

    public sealed class Server : IDisposable
    {
        readonly string _storagePath = Directory.CreateTempSubdirectory("seq-web-").FullName;
        readonly ServerService _server;

        public HttpClient Http { get; }

        public Server()
        {
            var listenUri = $"http://127.0.0.1:{FreeLoopbackPort()}";
            var layout = new StorageLayout(_storagePath);
            var config = new SeqConfig();
            config.Api.ListenUris = [listenUri];
            config.Storage.SecretKeyBytes = RandomNumberGenerator.GetBytes(32);
            config.FirstRun.NoAuthentication = true;

            _server = AspNetCoreBootstrapper.BuildServer("seq-web-tests", layout, config,
                new TelemetryClient(listenUri, SystemClock.Instance),
                new FilesystemCertificateStore(config.Certificates, layout.DefaultCertificatesPath),
                new FeatureFlags(config.Features));
            _server.Start();

            Http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };
            WaitUntil(() => IsHealthy(Http)).Wait();
        }

        public void Dispose()
        {
            Http.Dispose();
            _server.Stop();
            _server.Dispose();
            Directory.Delete(_storagePath, true);
        }
    }
}
