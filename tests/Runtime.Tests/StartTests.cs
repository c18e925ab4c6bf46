/*
 * Starts the whole runtime from a temporary project with one device-addressed tag, a schedule, a
 * local historian, REST, MQTT and an OPC UA server. It then checks that every module runs, that
 * the services resolve, and that the device value reaches both the REST gateway and the historian.
 */
using System.Text.Json.Nodes;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.HistorianClient;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests;

/// <summary>
/// Joins the Engine collection, so it never runs alongside the other tests that drive the same
/// ExecutionEngine singleton.
/// </summary>
[Collection("Engine")]
public class StartTests
{
    [Fact]
    public async Task StartRunsEveryModuleAndTheGatewayServesTheScannedTags()
    {
        using var project = new TestProject("""[ { "name": "Level", "dataType": "Float64", "address": "AI0" } ]""");
        project.Write("device.json", """{ "AI0": 3.5 }""");
        project.Write("schedules.json", """{ "schedules": [ { "name": "Default", "targetType": "System", "intervalMilliseconds": 50 } ] }""");
        project.Write("historian.json", """{ "mode": "local" }""");
        int rest = TestProject.FreePort(), mqtt = TestProject.FreePort();
        project.Write("communications.json", $$"""
            { "api_gateway": { "rest": { "enabled": true, "listenUrl": "http://localhost:{{rest}}/" } },
              "messaging_manager": { "enabled": true, "mqtt": { "brokerHost": "localhost", "brokerPort": {{mqtt}} } },
              "communication_modules": [ { "type": "OpcUa", "mode": "server", "serverEndpoint": "opc.tcp://localhost:{{TestProject.FreePort()}}/" } ] }
            """);
        // The broker is started before the runtime, so the messaging manager finds something
        // listening on the port it was configured with.
        using var broker = await TestProject.StartBroker(mqtt);

        Assert.True(RuntimeStartup.Start(project.Path));
        var modules = ExecutionEngine.Instance.ModuleManager.Modules;
        Assert.Equal(8, modules.Count);
        Assert.All(modules, m => Assert.True(m.IsRunning, m.ModuleName));
        Assert.Same(ExecutionEngine.Instance, Services.Get<ExecutionEngine>());
        Assert.NotNull(Services.Get<IHistorianQuery>());

        using var http = new HttpClient();
        JsonNode? level = null;
        // Polls up to 100 times, 20 ms apart (about two seconds), because the scan schedule fills
        // the tag asynchronously; the loop stops once the first tag reads 3.5.
        for (int i = 0; i < 100 && level?["value"]?.GetValue<double>() != 3.5; i++, await Task.Delay(20))
            level = JsonNode.Parse(await http.GetStringAsync($"http://localhost:{rest}/api/v1/tags"))!["tags"]![0];
        Assert.Equal(("Level", 3.5), (level!["name"]!.GetValue<string>(), level["value"]!.GetValue<double>()));
        Assert.True(Services.Get<TagManager>()!.HasTag("Level"));
        Assert.True(File.Exists(Path.Combine(project.Path, "database", "historian.db")));
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var recorded = Services.Get<IHistorianQuery>()!.QueryTagValues("Level", now - 60_000, now + 60_000);
        // The historian writes asynchronously too, so the query over a window of one minute either
        // side of now is retried the same way until a row appears.
        for (int i = 0; i < 100 && recorded.Count == 0; i++, await Task.Delay(20))
            recorded = Services.Get<IHistorianQuery>()!.QueryTagValues("Level", now - 60_000, now + 60_000);
        Assert.Equal(3.5, Assert.Single(recorded).Value);
    }
}
