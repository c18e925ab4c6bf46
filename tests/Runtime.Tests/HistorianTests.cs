/*
 * Checks the historian client in three setups. In local mode it stores tag changes in
 * database/historian.db under the project. In remote mode it sends to a HistorianService over HTTP
 * and keeps an offline file while the service is down. Export posts samples with auth headers and
 * source links to an HttpListener target, or to a dead-letter file when the target refuses. Run
 * registers the historian and a TagsModule on the shared ModuleManager and starts them, so tag
 * writes flow from TagManager into the historian.
 */
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using HistorianServiceStandIn;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.HistorianClient;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests;

/// <summary>
/// Shares the Engine collection with the other engine tests, so none of them register modules on
/// the singleton at the same time.
/// </summary>
[Collection("Engine")]
public class HistorianTests
{
    private const string Tags = """
        [ { "name": "Level", "dataType": "Float64" }, { "name": "Pump", "dataType": "Bool" } ]
        """;

    /// <summary>
    /// Read once in Unix milliseconds when the class is first used; every query window is one
    /// minute either side of this instant.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Registers the TagsModule and the historian with its config and starts both, as the start does.
    private static (TagManager, HistorianClientModule) Run(JsonObject config)
    {
        var modules = ExecutionEngine.Instance.ModuleManager;
        var tags = new TagsModule();
        var historian = new HistorianClientModule();
        // The historian gets its config with its registration, and the TagsModule gets none.
        modules.Register(historian, config);
        modules.Register(tags);
        Assert.True(modules.InitializeAndStartAll());
        return (tags.TagManager, historian);
    }

    /// <summary>
    /// Builds a remote-mode config aimed at localhost on the given port, with a 250 ms flush, two
    /// attempts 10 s apart without jitter, and the given offline buffer path.
    /// </summary>
    private static JsonObject Remote(int port, string offlinePath) => JsonNode.Parse($$"""
        { "mode": "remote", "remoteService": { "baseUrl": "http://localhost:{{port}}", "flushIntervalMs": 250,
          "retry": { "maxAttempts": 2, "baseDelayMs": 10000, "maxDelayMs": 10000, "jitter": false },
          "offlineBuffer": { "path": "{{offlinePath}}" } } }
        """)!.AsObject();

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, until at least count points appear. It
    /// then returns whatever the last query gave, which may be fewer.
    /// </summary>
    private static IReadOnlyList<(DateTime Timestamp, object? Value, int Quality)> WaitForPoints(IHistorianQuery query, string tag, int count)
    {
        var points = query.QueryTagValues(tag, Now - 60_000, Now + 60_000);
        for (int i = 0; i < 100 && points.Count < count; i++)
        {
            Thread.Sleep(50);
            points = query.QueryTagValues(tag, Now - 60_000, Now + 60_000);
        }
        return points;
    }

    [Fact]
    public void LocalModeStoresTagChangesInTheProjectDatabase()
    {
        using var project = new TestProject(Tags);
        var (tm, historian) = Run(new JsonObject { ["mode"] = "local" });
        Assert.True(historian.IsLocalMode);
        tm.SetExternalTagValue("Level", 1.5);
        tm.SetExternalTagValue("Level", 2.5);
        tm.SetExternalTagValue("Pump", true, TagQuality.Uncertain);
        // Stopping before the queries means every write must already be stored when they run.
        ExecutionEngine.Instance.ModuleManager.StopAll();

        Assert.True(File.Exists(Path.Combine(project.Path, "database", "historian.db")));
        // Level's two values come back oldest first, as doubles.
        Assert.Equal(new object?[] { 1.5, 2.5 }, historian.QueryTagValues("Level", Now - 60_000, Now + 60_000).Select(p => p.Value));
        // The extra argument limits the result to one point, and that point is the earliest, 1.5.
        var first = Assert.Single(historian.QueryTagValues("Level", Now - 60_000, Now + 60_000, 1));
        Assert.Equal(1.5, first.Value);
        // Timestamps come back as UTC DateTime values within the last minute.
        Assert.InRange(first.Timestamp, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        // Quality is stored and returned as the int value of TagQuality.
        Assert.Equal((int)TagQuality.Uncertain, Assert.Single(historian.QueryTagValues("Pump", Now - 60_000, Now + 60_000)).Quality);
        // A window that lies wholly after the writes returns nothing.
        Assert.Empty(historian.QueryTagValues("Level", Now + 60_000, Now + 120_000));
    }

    [Fact]
    public void RemoteModeSendsToTheServiceAndKeepsAnOfflineBufferWhileItIsDown()
    {
        using var project = new TestProject(Tags);
        int port = TestProject.FreePort();
        var offline = Path.Combine(project.Path, "offline.jsonl");

        // Stopped while the batch waits out its retry backoff: it still reaches the buffer, at once.
        var (tm, down) = Run(Remote(port, offline));
        // Nothing listens on the port yet, so this value cannot be delivered to a service.
        tm.SetExternalTagValue("Level", 7.0);
        Thread.Sleep(100);
        var stopping = System.Diagnostics.Stopwatch.StartNew();
        // The stopwatch allows 2 s, well under the 10 s retry delay, so shutdown must not wait out
        // the backoff.
        ExecutionEngine.Instance.ModuleManager.Clear();
        Assert.InRange(stopping.ElapsedMilliseconds, 0, 2000);
        Assert.Contains("Level", File.ReadAllText(offline));
        // The value is in the buffer file but cannot be seen through this client's query.
        Assert.Empty(down.QueryTagValues("Level", Now - 60_000, Now + 60_000));

        // The service is started on the same port before the second client starts, so the new
        // client can reach it.
        using var service = new HistorianService();
        service.Start($"http://localhost:{port}/");
        (tm, var up) = Run(Remote(port, offline));
        // The second client takes over the offline file during start: the file is gone as soon as
        // Run returns.
        Assert.False(File.Exists(offline));
        tm.SetExternalTagValue("Level", 8.0);
        var points = WaitForPoints(up, "Level", 2);
        // Both the buffered 7 and the new 8 reach the service. Values are compared through
        // ToString, so the check does not depend on the numeric type the query returns.
        Assert.Equal(new[] { "7", "8" }, points.Select(p => p.Value?.ToString()));
        Assert.All(points, p => Assert.Equal((int)TagQuality.Good, p.Quality));
    }

    // An export target that records each request's headers and body and answers with the given status.
    private sealed class ExportTarget : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Unbounded, so the listener loop never waits on a request that the test has not read yet.
        /// </summary>
        private Channel<(WebHeaderCollection Headers, JsonNode Body)> Requests { get; } = Channel.CreateUnbounded<(WebHeaderCollection, JsonNode)>();
        public string Url { get; }

        public ExportTarget(HttpStatusCode status)
        {
            Url = $"http://localhost:{TestProject.FreePort()}/export/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop ends when Dispose closes the listener and GetContextAsync throws.
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await _listener.GetContextAsync();
                    // Headers and the parsed body are queued before the reply is sent, so Next
                    // sees each request in the order the historian made it.
                    Requests.Writer.TryWrite(((WebHeaderCollection)ctx.Request.Headers, JsonNode.Parse(ctx.Request.InputStream)!));
                    ctx.Response.StatusCode = (int)status;
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Blocks for up to 5 s waiting for the next recorded request. On timeout, Result throws an
        /// AggregateException that wraps a TimeoutException, which fails the test.
        /// </summary>
        public (WebHeaderCollection Headers, JsonNode Body) Next() => Requests.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)).Result;

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Builds a local-mode config with export to the given url: a 250 ms flush, one attempt with a
    /// 10 ms delay, the auth fields spliced into the auth object, and an optional dead-letter path.
    /// Level is linked to a source; Pump's link is disabled.
    /// </summary>
    private static JsonObject Export(string url, string auth, string dlq = "") => JsonNode.Parse($$"""
        { "mode": "local", "export": { "enabled": true, "targetUrl": "{{url}}", "flushIntervalMs": 250, "deadLetterPath": "{{dlq}}",
          "auth": { {{auth}} }, "retry": { "maxAttempts": 1, "baseDelayMs": 10, "maxDelayMs": 10, "jitter": false } },
          "sourceLinks": [
            { "localTagName": "Level", "sourceProjectType": "PLC", "sourceProjectName": "Line2", "sourceKey": "ns=2;s=L", "sourceTagName": "TankLevel" },
            { "localTagName": "Pump", "enabled": false, "sourceKey": "P" } ] }
        """)!.AsObject();

    /// <summary>
    /// Each case pairs an auth object with the header the target must receive and its value. Bearer
    /// auth sends the token in Authorization with a Bearer prefix, and header auth sends it under
    /// the named header.
    /// </summary>
    [Theory]
    [InlineData(""" "type": "bearer", "token": "t0k" """, "Authorization", "Bearer t0k")]
    [InlineData(""" "type": "header", "headerName": "X-Api-Key", "token": "t0k" """, "X-Api-Key", "t0k")]
    public void ExportSendsSamplesWithAuthAndSourceLinks(string auth, string header, string expected)
    {
        using var project = new TestProject(Tags);
        using var target = new ExportTarget(HttpStatusCode.OK);
        var (tm, _) = Run(Export(target.Url, auth));
        tm.SetExternalTagValue("Level", 3.0);
        var request = target.Next();
        Assert.Equal(expected, request.Headers[header]);
        // Samples is an array, and its first entry holds this write.
        var sample = request.Body["Samples"]![0]!;
        // The sample carries the tag name, its value and a Source of runtime, plus the link's
        // project type, project name, key and source tag name under SourceType, SourceName, TagKey
        // and TagAlias.
        Assert.Equal(("Level", 3.0, "runtime"), (sample["TagName"]!.GetValue<string>(), sample["Value"]!.GetValue<double>(), sample["Source"]!.GetValue<string>()));
        Assert.Equal(("PLC", "Line2", "ns=2;s=L", "TankLevel"), (sample["SourceType"]!.GetValue<string>(),
            sample["SourceName"]!.GetValue<string>(), sample["TagKey"]!.GetValue<string>(), sample["TagAlias"]!.GetValue<string>()));

        // A disabled link leaves the tag's samples with the tag's own name.
        tm.SetExternalTagValue("Pump", true);
        var unlinked = target.Next().Body["Samples"]![0]!;
        // SourceType is absent from the unlinked sample's JSON, so its indexer yields null.
        Assert.Equal(("Pump", "Pump", null), (unlinked["TagKey"]!.GetValue<string>(), unlinked["TagAlias"]!.GetValue<string>(), unlinked["SourceType"]));
    }

    [Fact]
    public void ExportToARefusingTargetGoesToTheDeadLetterFile()
    {
        using var project = new TestProject(Tags);
        using var target = new ExportTarget(HttpStatusCode.InternalServerError);
        var dlq = Path.Combine(project.Path, "dlq.jsonl");
        // With a single attempt, the first refused send is final and the sample goes to the
        // dead-letter path.
        var (tm, _) = Run(Export(target.Url, """ "type": "none" """, dlq));
        tm.SetExternalTagValue("Level", 4.0);
        // Waits until the target has seen the request, then polls for the file for up to 2 s (100
        // × 20 ms).
        target.Next();
        for (int i = 0; i < 100 && !File.Exists(dlq); i++) Thread.Sleep(20);
        // The historian is stopped before the file is read.
        ExecutionEngine.Instance.ModuleManager.StopAll();
        // The file holds one JSON line whose Value is the refused 4.0.
        var line = Assert.Single(File.ReadLines(dlq));
        Assert.Equal(4.0, JsonNode.Parse(line)!["Value"]!.GetValue<double>());
    }

    [Fact]
    public void OnlyEnabledConfiguredTagsAreRecorded()
    {
        using var project = new TestProject(Tags);
        // With a tags list, only listed and enabled tags are recorded. Level is kept and Pump is
        // disabled; Missing names no tag, yet Run still succeeds.
        var (tm, historian) = Run(JsonNode.Parse("""
            { "mode": "local", "tags": [ { "tagName": "Level" }, { "tagName": "Pump", "enabled": false }, { "tagName": "Missing" } ] }
            """)!.AsObject());
        tm.SetExternalTagValue("Level", 1.0);
        tm.SetExternalTagValue("Pump", true);
        Assert.Single(historian.QueryTagValues("Level", Now - 60_000, Now + 60_000));
        Assert.Empty(historian.QueryTagValues("Pump", Now - 60_000, Now + 60_000));
    }

    [Fact]
    public void RetryDelayDoublesFromTheBaseUpToTheCap()
    {
        // Initialize is called directly, without the ModuleManager, because only the parsed retry
        // settings are needed.
        var historian = new HistorianClientModule();
        historian.Initialize(JsonNode.Parse("""
            { "mode": "remote", "remoteService": { "retry": { "baseDelayMs": 100, "maxDelayMs": 500, "jitter": false } },
              "export": { "retry": { "baseDelayMs": 30, "maxDelayMs": 1000, "jitter": true } } }
            """)!.AsObject());
        // ComputeRetryDelay is non-public, so it is reached by reflection. The expected values
        // show this overload uses the remoteService retry policy.
        var delay = typeof(HistorianClientModule).GetMethod("ComputeRetryDelay", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(int)])!;
        // Attempts 1 to 5 give base × 2^(attempt−1), capped at the maximum: 100, 200 and 400, then
        // 800 and 1600 both cut to 500.
        Assert.Equal(new[] { 100, 200, 400, 500, 500 }, Enumerable.Range(1, 5).Select(a => (int)delay.Invoke(historian, [a])!));

        // The second overload takes an explicit policy, here the export policy with jitter on.
        var exportDelay = typeof(HistorianClientModule).GetMethod("ComputeRetryDelay", BindingFlags.NonPublic | BindingFlags.Instance,
            [typeof(int), typeof(Shared.Historian.Contracts.RetryPolicyConfig)])!;
        var exportRetry = new Shared.Historian.Contracts.RetryPolicyConfig { BaseDelayMs = 30, MaxDelayMs = 1000, Jitter = true };
        // With base 30, attempt 3 doubles twice to 120. The test requires all 50 jittered samples
        // to fall between the base of 30 and that 120.
        for (int i = 0; i < 50; i++)
            Assert.InRange((int)exportDelay.Invoke(historian, [3, exportRetry])!, 30, 120);
    }
}
