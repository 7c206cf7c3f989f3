/*
 * Drives the HTTP API end to end. Most tests share the in-process server that the Server fixture
 * builds with authentication off, while the run-command tests start the program as a child process
 * over their own temporary storage, stop it with SIGTERM and start it again to show what
 * persisted. Ingest posts CLEF lines, and Search polls the events API through WaitUntil until
 * enough matches appear. Every wait gives up with a TimeoutException after 30 seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Encoding = System.Text.Encoding;
using Flare.Storage.Lmdb;
using Newtonsoft.Json.Linq;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Engine.Time;
using Seq.Features.Certificates;
using Seq.Features.Flags;
using Seq.Features.Telemetry;
using Seq.ServiceProcess;
using Seq.Tests.Cli;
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
        // The API root lists resource groups as links relative to the base address.
        var root = JObject.Parse(await _http.GetStringAsync("api"));

        var links = (JObject)root["Links"]!;
        Assert.Equal("api/events/resources", (string?)links["EventsResources"]);
        Assert.Equal("api/signals/resources", (string?)links["SignalsResources"]);
    }

    [Fact]
    public async Task IngestedClefEventsAreFoundByASearch()
    {
        // Search polls until the expected count appears, so it waits for the ingested events to
        // become searchable as well as filtering them.
        await Ingest(_http, "web-1", "web-2");

        var found = await Search(_http, "OrderId = 'web-2'", 1);

        Assert.Equal(["web-2"], found);
    }

    [Fact]
    public async Task DeletingInASignalRemovesOnlyTheMatchingEventsAndCountsThem()
    {
        // del-1 is sent twice, so two events match. The delete response counts both, and a like
        // filter over every del- id then finds only del-2.
        await Ingest(_http, "del-1", "del-2", "del-1");
        await Search(_http, "OrderId = 'del-1'", 2);

        var deleted = await _http.DeleteAsync("api/events/signal?filter=" + Uri.EscapeDataString("OrderId = 'del-1'"));

        Assert.Equal(2, (long?)JObject.Parse(await deleted.Content.ReadAsStringAsync())["DeletedEventCount"]);
        Assert.Equal(["del-2"], await Search(_http, "OrderId like 'del-%'", 1));
    }

    [Fact]
    public async Task APermalinkGivesBackTheSnapshotOfItsEvent()
    {
        await Ingest(_http, "link-1");
        await Search(_http, "OrderId = 'link-1'", 1);
        // A permalink needs an event id and an owner. The current user supplies the owner id.
        var eventId = (string?)JArray.Parse(await _http.GetStringAsync("api/events?filter=" + Uri.EscapeDataString("OrderId = 'link-1'")))[0]["Id"];
        var ownerId = (string?)JObject.Parse(await _http.GetStringAsync("api/users/current"))["Id"];

        var created = await _http.PostAsync("api/permalinks", new StringContent(
            new JObject { ["OwnerId"] = ownerId, ["EventId"] = eventId }.ToString(), Encoding.UTF8, "application/json"));
        var permalinkId = (string?)JObject.Parse(await created.Content.ReadAsStringAsync())["Id"];
        var snapshot = JObject.Parse(await _http.GetStringAsync($"api/permalinks/{permalinkId}?includeEvent=true&renderEvent=true"))["Event"];

        Assert.Equal(eventId, (string?)snapshot?["Id"]);
        // OrderId is the only property that Ingest gives an event, so it is the first in the
        // snapshot.
        Assert.Equal("link-1", (string?)snapshot?["Properties"]?[0]?["Value"]);
    }

    [Fact]
    public async Task TheEventStreamSendsEachArrivingEventThatMatchesTheFilter()
    {
        // The stream link is a URI template; its {?filter,signal} part is replaced with a filter
        // query string by hand.
        var stream = (string)JObject.Parse(await _http.GetStringAsync("api/events/resources"))["Links"]!["Stream"]!;
        using var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol("seq.csrfToken.web");
        await socket.ConnectAsync(new Uri(stream.Replace("{?filter,signal}", "?filter=" + Uri.EscapeDataString("OrderId = 'ws-2'"))), CancellationToken.None);

        // Events are ingested after the socket connects, so they arrive while it listens. Only
        // ws-2 matches, so the first message must be that event.
        await Ingest(_http, "ws-1", "ws-2");

        var buffer = new byte[64 * 1024];
        // A 64 KB buffer takes one message, and the receive is cancelled after 30 seconds.
        var received = await socket.ReceiveAsync(buffer, new CancellationTokenSource(30_000).Token);
        var properties = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count))["Properties"]!;
        Assert.Equal("ws-2", (string?)properties.Single(p => (string?)p["Name"] == "OrderId")["Value"]);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    [Fact]
    public async Task ARequestWithoutThePermissionIsRefused()
    {
        // A key holding only the Ingest permission can send events but is refused reading them
        // with Forbidden.
        var created = await _http.PostAsync("api/apikeys", new StringContent(
            """{"Title":"Ingest only","AssignedPermissions":["Ingest"]}""", Encoding.UTF8, "application/json"));
        created.EnsureSuccessStatusCode();
        var token = (string?)JObject.Parse(await created.Content.ReadAsStringAsync())["Token"];

        var read = new HttpRequestMessage(HttpMethod.Get, "api/events");
        read.Headers.Add("X-Seq-ApiKey", token);

        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(read)).StatusCode);
    }

    [Fact]
    public async Task ASharedKeyWithoutTheProjectPermissionCannotListTheApiKeys()
    {
        // A Read-only key lacks the Project permission that listing the API keys requires.
        var created = await _http.PostAsync("api/apikeys", new StringContent(
            """{"Title":"Read only","AssignedPermissions":["Read"]}""", Encoding.UTF8, "application/json"));
        created.EnsureSuccessStatusCode();

        var list = new HttpRequestMessage(HttpMethod.Get, "api/apikeys");
        list.Headers.Add("X-Seq-ApiKey", (string?)JObject.Parse(await created.Content.ReadAsStringAsync())["Token"]);

        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(list)).StatusCode);
    }

    [Fact]
    public async Task ListingAnotherUsersPersonalItemsIsRefused()
    {
        var ownerId = (string?)JObject.Parse(await _http.GetStringAsync("api/users/current"))["Id"];

        // For each personal resource list, the current user's own id is allowed and another owner
        // id is refused.
        foreach (var resource in new[] { "signals", "dashboards", "workspaces", "alerts", "views", "sqlqueries" })
        {
            Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync($"api/{resource}?ownerId={ownerId}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync($"api/{resource}?ownerId=user-other")).StatusCode);
        }
    }

    [Fact]
    public async Task EventsBelowAnApiKeysMinimumLevelAreNotStored()
    {
        // A key with MinimumLevel Warning: of the six levels sent, Warning, Error and WARN are
        // stored, while Debug, Information and INFO are dropped, so three events are found.
        var created = await _http.PostAsync("api/apikeys", new StringContent(
            """{"Title":"Warnings up","AssignedPermissions":["Ingest"],"InputSettings":{"MinimumLevel":"Warning"}}""", Encoding.UTF8, "application/json"));
        created.EnsureSuccessStatusCode();
        var ingest = new HttpRequestMessage(HttpMethod.Post, "ingest/clef")
        {
            Content = new StringContent(string.Join("\n", new[] { "Debug", "Information", "Warning", "Error", "INFO", "WARN" }.Select(level =>
                $$"""{"@t":"2026-01-01T10:00:00Z","@mt":"Order {OrderId}","@l":"{{level}}","OrderId":"level-{{level}}"}""")),
                Encoding.UTF8, "application/vnd.serilog.clef")
        };
        ingest.Headers.Add("X-Seq-ApiKey", (string?)JObject.Parse(await created.Content.ReadAsStringAsync())["Token"]);
        // The request goes through the client's SendAsync so that the key header applies to this
        // request only.
        Assert.Equal(HttpStatusCode.Created, (await _http.SendAsync(ingest)).StatusCode);

        var found = await Search(_http, "OrderId like 'level-%'", 3);

        Assert.Equal(["level-Error", "level-WARN", "level-Warning"], found.Order());
    }

    [Fact]
    public async Task AClefBatchOfSeveralHundredKilobytesIsStoredWhole()
    {
        // 1000 lines of over 300 characters each give a body of over 300,000 characters. The count
        // query shows that none were dropped.
        var clef = string.Join("\n", Enumerable.Range(0, 1000).Select(i =>
            $$"""{"@t":"2026-01-01T10:00:00Z","@mt":"Large batch {{new string('x', 300)}}","Batch":"large","OrderId":"large-{{i}}"}"""));
        Assert.True(clef.Length > 300_000);

        var ingest = await _http.PostAsync("ingest/clef", new StringContent(clef, Encoding.UTF8, "application/vnd.serilog.clef"));
        Assert.Equal(HttpStatusCode.Created, ingest.StatusCode);

        // api/data runs SQL, and Rows[0][0] is the single count value.
        var counted = JObject.Parse(await _http.GetStringAsync("api/data?q=" + Uri.EscapeDataString("select count(*) from stream where Batch = 'large'")));
        Assert.Equal(1000, (int)counted["Rows"]![0]![0]!);
    }

    [Fact]
    public async Task AQueryIsUpdatedWithTheVersionItsCreationGave()
    {
        // The created query carries the version its creation gave. Putting the same JSON back with
        // only the title changed must succeed because that version still matches.
        var created = await _http.PostAsync("api/sqlqueries", new StringContent(
            """{"Title":"Orders","Sql":"select count(*) from stream"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var query = JObject.Parse(await created.Content.ReadAsStringAsync());
        var self = (string)query["Links"]!["Self"]!;
        // The Self link of the created query resolves to the same query.
        Assert.Equal(self, (string?)JObject.Parse(await _http.GetStringAsync(self))["Links"]!["Self"]);

        query["Title"] = "Orders placed";
        var updated = await _http.PutAsync(self, new StringContent(query.ToString(), Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
    }

    [Fact]
    public async Task AMalformedRegularExpressionIsRefusedWithTheCheckersMessage()
    {
        // The same malformed pattern goes through the search filter and the SQL endpoint, and both
        // must answer BadRequest with the checker's message.
        var search = await _http.GetAsync("api/events?filter=" + Uri.EscapeDataString("@Message = /[a/"));
        var query = await _http.GetAsync("api/data?q=" + Uri.EscapeDataString("select count(*) from stream where @Message = /[a/"));

        foreach (var response in new[] { search, query })
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Malformed regular expression, Invalid pattern '[a'", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task ATextSearchConvertedToSqlFindsTheEventsInAQuery()
    {
        await Ingest(_http, "SQL_9");
        await Search(_http, "OrderId = 'SQL_9'", 1);

        // The lowercase search text sql_9, converted to a SQL expression, must still match the one
        // event ingested as SQL_9.
        var sql = (string?)JObject.Parse(await _http.GetStringAsync("api/expressions/sql?fuzzy=sql_9"))["Expression"];
        var result = JObject.Parse(await _http.GetStringAsync("api/data?q=" + Uri.EscapeDataString($"select count(*) from stream where {sql}")));

        Assert.Equal(1, (int)result["Rows"]![0]![0]!);
    }

    [Fact]
    public async Task TheBuiltInSavedQueriesAnswerFromTheIngestedEvents()
    {
        // Three events in one three-hour window, with nested, numeric and exception data. No other
        // test writes into this window, so the queries see only these.
        var clef = string.Join("\n",
            """{"@t":"2001-02-03T10:15:00Z","@mt":"User {User} signed in","User":"ann","Device":{"Kind":"phone"}}""",
            """{"@t":"2001-02-03T10:45:00Z","@mt":"User {User} signed in","User":"bob","Attempts":2}""",
            """{"@t":"2001-02-03T12:30:00Z","@mt":"Sign-in failed","@l":"Error","@x":"System.Exception: locked"}""");
        var ingest = await _http.PostAsync("ingest/clef", new StringContent(clef, Encoding.UTF8, "application/vnd.serilog.clef"));
        Assert.Equal(HttpStatusCode.Created, ingest.StatusCode);
        JArray events = [];
        // Waits until all three events come back rendered, so their fields can serve as the
        // expected results.
        await WaitUntil(async () => (events = JArray.Parse(await _http.GetStringAsync(
            "api/events?render=true&fromDateUtc=2001-02-03T10:00:00Z&toDateUtc=2001-02-03T13:00:00Z"))).Count == 3);
        async Task<JObject> Query(string sql) => JObject.Parse(await _http.GetStringAsync(
            "api/data?rangeStartUtc=2001-02-03T10:00:00Z&rangeEndUtc=2001-02-03T13:00:00Z&q=" + Uri.EscapeDataString(sql)));
        // The built-in shared queries, keyed by title. Each runs over the same window and is
        // compared with a result computed here from the events.
        var saved = JArray.Parse(await _http.GetStringAsync("api/sqlqueries?shared=true")).ToDictionary(q => (string)q["Title"]!, q => (string)q["Sql"]!);
        var documents = (await Query("select @Data from stream"))["Rows"]!.Select(r => (JObject)r[0]!).ToArray();

        // Expected rows of Latest as Table: timestamp, level, the event type with its first
        // character dropped and replaced by 0x in lower case, message, exception and a properties
        // object.
        var latest = events.Select(e => new JArray(e["Timestamp"], e["Level"], "0x" + ((string)e["EventType"]!)[1..].ToLowerInvariant(),
            e["RenderedMessage"], e["Exception"], new JObject(e["Properties"]!.Select(p => new JProperty((string)p["Name"]!, p["Value"])))));
        Assert.Equal(new JArray(latest).ToString(), (await Query(saved["Latest as Table"]))["Rows"]!.ToString());
        Assert.Equal(events.SelectMany(e => e["Properties"]!.Select(p => (string?)p["Name"])).Distinct().Order(),
            (await Query(saved["Available Properties"]))["Rows"]!.Select(r => (string?)r[0]).Order());
        // Space by Event Type groups the raw documents by @i. Each row has the count, the sum of
        // the documents' compact JSON lengths, the type as 8-digit hex and the first template, and
        // rows are ordered by that size, largest first.
        var space = documents.GroupBy(d => (long)d["@i"]!).Select(g => new JArray(g.Key, g.Count(),
            g.Sum(d => d.ToString(Newtonsoft.Json.Formatting.None).Length), $"0x{g.Key:x8}", g.First()["@mt"]));
        Assert.Equal(new JArray(space.OrderByDescending(r => (int)r[2])).ToString(), (await Query(saved["Space by Event Type"]))["Rows"]!.ToString());
        // Count by Hour gives one slice each for hours 10, 11 and 12. The events at 10:15, 10:45
        // and 12:30 give counts 2, 0 and 1.
        Assert.Equal(Enumerable.Range(10, 3).Select(h => events.Count(e => ((DateTime)e["Timestamp"]!).Hour == h)),
            (await Query(saved["Count by Hour"]))["Slices"]!.Select(s => (int)s["Rows"]![0]![0]!));
    }

    [Fact]
    public async Task TheRunCommandsServerFindsWhatItStoredAfterARestart()
    {
        var storage = Directory.CreateTempSubdirectory("seq-run-").FullName;
        try
        {
            var listenUri = $"http://127.0.0.1:{FreeLoopbackPort()}";
            using var http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };

            // Disposing the handle stops the process with SIGTERM. The second start on the same
            // storage and URI must find both run-1 events again.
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
            // The folder is deleted even when an assertion fails; the using blocks have already
            // stopped the process.
            Directory.Delete(storage, true);
        }
    }

    [Fact]
    public async Task TheAdministratorSignsInWithThePasswordWhoseConfigHashIsTheFirstRunPasswordHash()
    {
        var storage = Directory.CreateTempSubdirectory("seq-run-").FullName;
        try
        {
            // config hash reads the password from standard input and prints its hash. Setting that
            // hash as the first-run admin hash before the first start makes the password the
            // administrator's.
            var (exitCode, hash) = SeqCli.RunWithInput("correct horse battery staple", "config", "hash");
            Assert.Equal(0, exitCode);
            SeqCli.Run("config", "create", "--storage", storage);
            Assert.Equal(0, SeqCli.Run("config", "set", "-k", "firstRun.adminPasswordHash", "-v", hash.Trim(), "--storage", storage).ExitCode);

            var listenUri = $"http://127.0.0.1:{FreeLoopbackPort()}";
            using var http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };
            using (Run(storage, listenUri, http))
            {
                Assert.Equal(HttpStatusCode.OK, (await SignIn(http, "correct horse battery staple")).StatusCode);
                // A different password is refused with BadRequest.
                Assert.Equal(HttpStatusCode.BadRequest, (await SignIn(http, "battery staple")).StatusCode);
            }
        }
        finally
        {
            Directory.Delete(storage, true);
        }
    }

    static Task<HttpResponseMessage> SignIn(HttpClient http, string password) =>
        http.PostAsync("api/users/login", new StringContent($$"""{"Username":"admin","Password":"{{password}}"}""", Encoding.UTF8, "application/json"));

    [Fact]
    public async Task TheRunCommandsServerMigratesAnOlderStoresLmdbExtentAndFindsItsEventsAfterARestart()
    {
        var storage = Directory.CreateTempSubdirectory("seq-run-").FullName;
        try
        {
            // An extent in the older LMDB layout holding one Error event, written before the
            // program ever starts on this storage.
            var day = new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);
            var older = new LmdbStorageEngine(64 * 1024 * 1024);
            using (var extent = older.CreateExtent(global::Flare.Storage.Extents.ExtentRange.InclusiveOf(day), Path.Combine(storage, "Extents", "2024-03-05_2024-03-06", older.ExtentDataFileName)))
                extent.Add([new global::Flare.Events.StructuredEvent(1, day.AddHours(5), 1u, "Error", null, null, "Order {OrderId} placed",
                    new Dictionary<string, object?> { ["OrderId"] = "legacy-1" }, null)], lazyFlush: false);

            var listenUri = $"http://127.0.0.1:{FreeLoopbackPort()}";
            using var http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };

            // An extent older than an hour is migrated in the background; its events are loaded at
            // the next start.
            using (Run(storage, listenUri, http))
                await WaitUntil(async () => (await http.GetStringAsync("api/diagnostics/report")).Contains("Background storage migration is complete"));

            // The second start loads the converted extent, so the legacy event is searchable.
            using (Run(storage, listenUri, http))
                Assert.Equal(["legacy-1"], await Search(http, "OrderId = 'legacy-1'", 1));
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
        // A local HttpListener on its own free loopback port receives what the server sends to its
        // telemetry URL.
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
                // An unparseable fromDateUtc makes the request fail with InternalServerError,
                // which the server reports as an internal error.
                Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync("api/events?fromDateUtc=never")).StatusCode);

                string body;
                do
                {
                    // Each telemetry request is answered Created and read in turn until one holds
                    // the FormatException, since other events may be posted first. Each wait for a
                    // request is capped at 30 seconds.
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
        // Line endings are normalised so the checks below hold on any platform.
        var report = (await _http.GetStringAsync("api/diagnostics/report")).ReplaceLineEndings("\n");

        Assert.StartsWith("====================\nSeq Diagnostic Report", report);
        // Each reporter's section heading ends with a dot, a space, the section name and a
        // newline.
        foreach (var section in new[] { "System", "Server Configuration", "Usage Statistics", "Cluster", "Garbage Collector" })
            Assert.Contains($". {section}\n", report);
    }

    [Fact]
    public async Task TheLastBucketOfAMetricsDayHistogramHoldsTheCurrentFiveMinutes()
    {
        // Times taken before and after the request bracket it. The last bucket starts at
        // MeasuredFrom plus one interval for each earlier bucket: with 5-minute intervals and 288
        // measurements, that is 287 intervals on. It must contain the moment of the request.
        var before = DateTime.UtcNow;
        var histogram = JObject.Parse(await _http.GetStringAsync("api/diagnostics/metrics/input.arrivedevents"));
        var after = DateTime.UtcNow;

        var interval = TimeSpan.FromMilliseconds((double)histogram["MeasurementIntervalMilliseconds"]!);
        var lastBucketStart = ((DateTime)histogram["MeasuredFrom"]!).ToUniversalTime() + interval * (((JArray)histogram["Measurements"]!).Count - 1);
        Assert.True(lastBucketStart <= after && before < lastBucketStart + interval, $"The last bucket starts at {lastBucketStart:o}, now is {before:o}");
    }

    [Fact]
    public async Task TheClusterApiListsTheSingleNodeAsLeading()
    {
        // A single-node server lists itself as leading, and the cluster health endpoint reports
        // healthy.
        var node = Assert.Single(JArray.Parse(await _http.GetStringAsync("api/cluster")));

        Assert.True((bool?)node["IsLeading"]);
        Assert.Equal("""{"status":"healthy","description":"The Seq cluster is healthy."}""", await _http.GetStringAsync("health/cluster"));
    }

    static async Task Ingest(HttpClient http, params string[] orderIds)
    {
        // Each id becomes one CLEF line whose seconds digit is its index. Indexes 0 to 9 give
        // seconds 00 to 09, so callers pass at most ten ids.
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
        // Returns the last poll's results, which may hold more than expected. An event without
        // exactly one OrderId property throws in Single.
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
        // Runs Seq.dll from the test output folder through dotnet. Output and error are redirected
        // and read asynchronously, so the child does not block on a full pipe.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Seq.dll"));
        start.ArgumentList.Add("run");
        start.ArgumentList.Add($"--storage={storage}");
        start.ArgumentList.Add($"--listen={listenUri}");
        // Turns off first-run authentication and sends telemetry to the server's own URI unless a
        // telemetry URL is given.
        start.Environment["SEQ_FIRSTRUN_NOAUTHENTICATION"] = "true";
        start.Environment["SEQ_DIAGNOSTICS_TELEMETRYSERVERURL"] = telemetryServerUrl ?? listenUri;
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Blocks until the process answers health with OK. A process that exits first keeps the
        // condition false until the 30-second timeout, whose TimeoutException Wait rethrows inside
        // an AggregateException.
        WaitUntil(async () => !process.HasExited && await IsHealthy(http)).Wait();
        return new Stop(process);
    }

    /// <summary>
    /// Sends SIGTERM through the kill command, then waits up to 30 seconds for the process to exit
    /// before killing it outright.
    /// </summary>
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
        // Connection failures while the server is still starting count as unhealthy rather than as
        // errors.
        try { return (await http.GetAsync("health")).StatusCode == HttpStatusCode.OK; }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>
    /// Binding port 0 lets the operating system pick a free port. The listener is disposed on
    /// return, and the port number is then handed to a server.
    /// </summary>
    static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Checks the condition every 100 ms. After the 30-second deadline passes, the condition gets
    /// one more check, and if it is still false a TimeoutException is thrown.
    /// </summary>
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

    /// <summary>
    /// Class fixture shared by every test in this class. It builds the server in-process over a new
    /// temporary folder, with a random 32-byte storage key and authentication off, listening on a
    /// free loopback port, and blocks until health answers OK.
    /// </summary>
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

            // Telemetry is sent to the server's own URI, and certificates are kept under the
            // layout's default certificates path.
            _server = AspNetCoreBootstrapper.BuildServer("seq-web-tests", layout, config,
                new TelemetryClient(listenUri, SystemClock.Instance),
                new FilesystemCertificateStore(config.Certificates, layout.DefaultCertificatesPath),
                new FeatureFlags(config.Features));
            _server.Start();

            Http = new HttpClient { BaseAddress = new Uri(listenUri + "/") };
            WaitUntil(() => IsHealthy(Http)).Wait();
        }

        /// <summary>
        /// The server is stopped and disposed before its storage folder is deleted.
        /// </summary>
        public void Dispose()
        {
            Http.Dispose();
            _server.Stop();
            _server.Dispose();
            Directory.Delete(_storagePath, true);
        }
    }
}
