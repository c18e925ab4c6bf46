/*
 * Exercises the tag engine and module lifecycle. StartGateway registers a TagsModule and an
 * ApiGatewayModule on the shared ExecutionEngine singleton, points the gateway's REST listener at
 * a free localhost port, starts both and returns an HttpClient aimed at that port. The HTTP tests
 * drive tags through REST. Other tests load a TagManager directly from the project's
 * EngineTags.json, or use a private ModuleManager with Probe modules that log each lifecycle call
 * so the order can be checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Runtime.Modules.ApiGateway;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests;

/// <summary>
/// xUnit runs tests in one collection one at a time, which these need because they register modules
/// on the single ExecutionEngine.Instance.
/// </summary>
[Collection("Engine")]
public class CoreTests
{
    /// <summary>
    /// Speed has a device address, Count starts at 3, and Run has neither; the tests below rely on
    /// these differences and on this listing order.
    /// </summary>
    private const string Tags = """
        [ { "name": "Speed", "dataType": "Float32", "address": "AI0" },
          { "name": "Count", "dataType": "Int32", "value": 3 },
          { "name": "Run", "dataType": "Bool" } ]
        """;

    private static (TagsModule, ApiGatewayModule, HttpClient) StartGateway(TestProject project, string apiKey = "")
    {
        var engine = ExecutionEngine.Instance;
        var tags = new TagsModule();
        var gateway = new ApiGatewayModule();
        // The gateway is wired to the TagManager that the TagsModule owns, so REST reads and
        // writes reach the tags the tests inspect.
        gateway.SetTagManager(tags.TagManager);
        string url = $"http://localhost:{TestProject.FreePort()}/";
        // The REST settings sit under api_gateway/rest in the config given to Register; the listen
        // URL ends in a slash, matching the HttpClient base address.
        var rest = new JsonObject { ["enabled"] = true, ["listenUrl"] = url, ["apiKey"] = apiKey };
        engine.ModuleManager.Register(gateway, new JsonObject { ["api_gateway"] = new JsonObject { ["rest"] = rest } });
        engine.ModuleManager.Register(tags);
        // InitializeAndStartAll returns false when a module fails to initialize, as the Probe test
        // shows, so a startup failure stops the test here.
        Assert.True(engine.ModuleManager.InitializeAndStartAll());
        return (tags, gateway, new HttpClient { BaseAddress = new Uri(url) });
    }

    [Fact]
    public async Task PutThroughGatewayIsReadBackAndReachesSubscriber()
    {
        using var project = new TestProject(Tags);
        var (tags, gateway, http) = StartGateway(project);
        Assert.True(gateway.IsRunning);
        var seen = new List<object?>();
        // Only the value argument of the callback is kept, so the test can check which type is
        // delivered.
        tags.TagManager.Subscribe("Speed", (_, v, _) => seen.Add(v));

        var put = await http.PutAsync("api/v1/tags/Speed", new StringContent("""{"value": 12.5}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var one = await http.GetFromJsonAsync<JsonObject>("api/v1/tags/Speed");
        Assert.Equal(12.5, one!["value"]!.GetValue<double>());
        Assert.Equal("Good", one["quality"]!.GetValue<string>());
        // The REST readback gives 12.5 as a JSON number, while the subscriber gets a float because
        // Speed is declared Float32.
        Assert.Equal(new object?[] { 12.5f }, seen);

        var list = await http.GetFromJsonAsync<JsonObject>("api/v1/tags");
        // The list keeps the order in which the tags are declared in the project file.
        Assert.Equal(new[] { "Speed", "Count", "Run" }, list!["tags"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
        // An unknown tag name gives 404, and a PUT body without a value field gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/v1/tags/Nope")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsync("api/v1/tags/Speed", new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public async Task GatewayRefusesRequestsWithoutTheApiKey()
    {
        using var project = new TestProject(Tags);
        // The gateway requires a key here: the request without the X-Api-Key header gets 401, and
        // the same request with the header succeeds.
        var (_, _, http) = StartGateway(project, "secret");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/tags")).StatusCode);
        http.DefaultRequestHeaders.Add("X-Api-Key", "secret");
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("api/v1/tags")).StatusCode);
    }

    [Fact]
    public void TagManagerConvertsToDataTypeAndRefusesBadValues()
    {
        using var project = new TestProject(Tags);
        var tm = new TagManager();
        tm.LoadFromFile(Path.Combine(project.Path, "EngineTags.json"));
        // Count's declared initial value of 3 comes back as an Int32.
        Assert.Equal(3, tm.GetTag("Count")!.GetValue());
        // Run is declared without a value and starts with Uncertain quality.
        Assert.Equal(TagQuality.Uncertain, tm.GetTag("Run")!.GetQuality());
        // SetExternalTagValue converts input to the tag's data type: the string "41" becomes the
        // int 41, and the long 1 becomes true for the Bool tag.
        Assert.True(tm.SetExternalTagValue("Count", "41"));
        Assert.Equal(41, tm.GetTag("Count")!.GetValue());
        Assert.True(tm.SetExternalTagValue("Run", 1L));
        Assert.Equal(true, tm.GetTag("Run")!.GetValue());
        // Input that cannot be converted, or a tag name that does not exist, makes the call return
        // false instead of throwing.
        Assert.False(tm.SetExternalTagValue("Count", "abc"));
        Assert.False(tm.SetExternalTagValue("Missing", 1));
    }

    [Fact]
    public void ChangesInsideATickAreDeliveredAtEndScanTickAndDisposeUnsubscribes()
    {
        using var project = new TestProject(Tags);
        var tm = new TagManager();
        tm.LoadFromFile(Path.Combine(project.Path, "EngineTags.json"));
        var seen = new List<(string, object?, TagQuality)>();
        var sub = tm.Subscribe("Count", (n, v, q) => seen.Add((n, v, q)));

        // Between BeginScanTick and EndScanTick, notifications are held back. The two writes to
        // Count collapse into one notification that carries the last value and quality.
        tm.BeginScanTick(1);
        tm.SetExternalTagValue("Count", 5);
        tm.SetExternalTagValue("Count", 6, TagQuality.Uncertain);
        Assert.Empty(seen);
        tm.EndScanTick();
        Assert.Equal(new[] { ("Count", (object?)6, TagQuality.Uncertain) }, seen);

        // Disposing the handle returned by Subscribe removes the callback, so the later write,
        // made outside any tick, adds nothing.
        sub.Dispose();
        tm.SetExternalTagValue("Count", 7);
        Assert.Single(seen);
    }

    [Fact]
    public void DeviceReadsGiveGoodOrBadQuality()
    {
        // A is mapped to AI0, which device.json supplies. B's AI9 has no entry in that file.
        using var project = new TestProject("""[ { "name": "A", "dataType": "Int16", "address": "AI0" }, { "name": "B", "dataType": "Int16", "address": "AI9" } ]""");
        project.Write("device.json", """{ "AI0": 17 }""");
        var tags = new TagsModule();
        Assert.True(tags.Initialize());
        // After ReadAllTags, A holds 17 as a short with Good quality, while B, which has no value
        // in the device file, is marked Bad.
        tags.TagIOHandler.ReadAllTags();
        Assert.Equal((short)17, tags.TagManager.GetTag("A")!.GetValue());
        Assert.Equal(TagQuality.Good, tags.TagManager.GetTag("A")!.GetQuality());
        Assert.Equal(TagQuality.Bad, tags.TagManager.GetTag("B")!.GetQuality());
    }

    [Fact]
    public void ModulesStartDependenciesFirstAndStopInReverse()
    {
        // The test uses its own ModuleManager, not the engine's, so it leaves the shared singleton
        // untouched.
        var manager = new ModuleManager();
        var log = new List<string>();
        // B is registered first but depends on A and on EventDispatcher, which is never
        // registered. The expected log shows A started before B, and the absent dependency does
        // not keep B from starting.
        manager.Register(new Probe("B", log, "A", "EventDispatcher"));
        manager.Register(new Probe("A", log));
        // C fails Initialize, so the overall call returns false. C is never started or stopped,
        // and StopAll stops B and then A, the reverse of their start order.
        manager.Register(new Probe("C", log, ok: false));
        Assert.False(manager.InitializeAndStartAll());
        manager.StopAll();
        Assert.Equal(new[] { "init A", "start A", "init B", "start B", "init C", "stop B", "stop A" }, log);
    }

    /// <summary>
    /// Reports the given name and dependencies and appends one line to the shared log for each
    /// lifecycle call; the ok flag decides what Initialize returns.
    /// </summary>
    private sealed class Probe(string name, List<string> log, params string[] deps) : ModuleBase
    {
        private readonly bool _ok = true;
        /// <summary>
        /// This overload takes no dependencies, and its ok argument replaces the default of true.
        /// </summary>
        public Probe(string name, List<string> log, bool ok) : this(name, log) => _ok = ok;
        public override string ModuleName => name;
        public override IReadOnlyList<string> Dependencies => deps;
        public override bool Initialize(JsonObject? config = null) { log.Add("init " + name); return _ok; }
        public override bool Start() { log.Add("start " + name); return true; }
        public override void Stop() => log.Add("stop " + name);
    }
}
