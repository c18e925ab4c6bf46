/*
 * Checks the MQTT messaging module. A test broker from TestProject.StartBroker and an MQTTnet
 * subscriber on the tags topic tree show that tag writes arrive as JSON under a topic built from
 * the sanitized tag name, and that nothing is published after Stop. The other tests cover configs
 * that leave the module idle and configs that fail Initialize or Start.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using MQTTnet;
using Runtime.Modules.Messaging;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests;

[Collection("Engine")]
public class MessagingTests
{
    private const string Tags = """
        [ { "name": "Line-2/Tank 1.Level#", "dataType": "Float64" },
          { "name": "Run", "dataType": "Bool" } ]
        """;

    /// <summary>
    /// Builds the messaging_manager section from the enabled flag and the broker host and port.
    /// </summary>
    private static JsonObject Config(bool enabled, string host, int port) => new()
    {
        ["messaging_manager"] = new JsonObject
        {
            ["enabled"] = enabled,
            ["mqtt"] = new JsonObject { ["brokerHost"] = host, ["brokerPort"] = port }
        }
    };

    [Fact]
    public async Task TagChangesArePublishedUnderSanitizedTopicUntilStop()
    {
        using var project = new TestProject(Tags);
        var tm = new TagManager();
        tm.LoadFromFile(Path.Combine(project.Path, "EngineTags.json"));
        int port = TestProject.FreePort();
        using var broker = await TestProject.StartBroker(port);
        using var subscriber = new MqttClientFactory().CreateMqttClient();
        var received = Channel.CreateUnbounded<(string, string)>();
        // Each received message is queued with its topic and payload text, so Next reads them in
        // arrival order.
        subscriber.ApplicationMessageReceivedAsync += e =>
        {
            received.Writer.TryWrite((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", port).Build());
        await subscriber.SubscribeAsync("norvirel/tags/#");
        // Waits up to 5 s for the next message and throws a TimeoutException if none comes.
        async Task<(string, string)> Next() => await received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        var module = new MessagingModule();
        Assert.True(module.Initialize(Config(true, "localhost", port)));
        // The module is initialized, given the TagManager and only then started, so it has tags to
        // watch once it connects.
        module.SetTagManager(tm);
        Assert.True(module.Start());
        Assert.True(module.IsRunning);

        tm.SetExternalTagValue("Line-2/Tank 1.Level#", 42.5);
        // In the topic, '/', the space, '.' and '#' each become '_' while the hyphen is kept; the
        // payload holds the value and the quality name.
        Assert.Equal(("norvirel/tags/Line-2_Tank_1_Level_", """{"value":42.5,"quality":"Good"}"""), await Next());

        module.Stop();
        Assert.False(module.IsRunning);
        tm.SetExternalTagValue("Run", true);
        // The subscriber publishes its own end marker. Because that marker is the next message
        // received, the write to Run after Stop was not published.
        await subscriber.PublishStringAsync("norvirel/tags/end", "end");
        Assert.Equal(("norvirel/tags/end", "end"), await Next());
    }

    [Fact]
    public void MissingOrDisabledSectionStartsWithoutConnecting()
    {
        // A free port with no broker on it.
        int closed = TestProject.FreePort();
        // A null config, an empty object and a disabled section all initialize and start
        // successfully, but IsRunning stays false.
        foreach (var config in new[] { null, new JsonObject(), Config(false, "localhost", closed) })
        {
            var module = new MessagingModule();
            Assert.True(module.Initialize(config));
            Assert.True(module.Start());
            Assert.False(module.IsRunning);
        }
    }

    [Fact]
    public void EmptyHostFailsInitializeAndUnreachableBrokerFailsStartQuickly()
    {
        var module = new MessagingModule();
        // A host made only of whitespace is refused by Initialize.
        Assert.False(module.Initialize(Config(true, " ", 1883)));

        // The same instance is initialized again with a usable host but no broker on the port.
        // Start must then fail in under 5 s.
        Assert.True(module.Initialize(Config(true, "localhost", TestProject.FreePort())));
        var watch = Stopwatch.StartNew();
        Assert.False(module.Start());
        Assert.False(module.IsRunning);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }
}
