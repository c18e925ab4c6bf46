/*
 * Tests the OPC UA server module against real client sessions opened with ClientSession. Start
 * loads the project's tags, builds a communications config with one OpcUa entry at a free endpoint
 * plus the given fields, hands the module the TagManager and starts it. Each tag becomes the node
 * Tag.<name> in namespace index 1. The tests check reads, writes back into tags, session counting,
 * exposure filters, user-token rules and the values nodes start with.
 */
using System.Text.Json.Nodes;
using Opc.Ua;
using Runtime.Modules.OPCServer;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests;

[Collection("Engine")]
public class OpcServerTests
{
    /// <summary>
    /// Odd uses a data type name that none of the others use, and the last test shows its node
    /// reads 0f.
    /// </summary>
    private const string Tags = """
        [ { "name": "Speed", "dataType": "Float32" }, { "name": "Count", "dataType": "Int32" },
          { "name": "Run", "dataType": "Bool" }, { "name": "Text", "dataType": "String" },
          { "name": "Odd", "dataType": "Weird" } ]
        """;

    /// <summary>
    /// String node id made of "Tag." and the tag name, in namespace index 1.
    /// </summary>
    private static NodeId Node(string tag) => new("Tag." + tag, 1);

    // Drives the modules as the start does: tags loaded from the project, then the OPC module
    // initialized from a communications.json object, given the TagManager and started.
    private static (TagsModule, OpcServerModule, string) Start(string entry)
    {
        string endpoint = $"opc.tcp://localhost:{TestProject.FreePort()}/";
        // entry is spliced into the one module object, so it must be JSON members without braces.
        var config = JsonNode.Parse($$"""
            { "communication_modules": [ { "type": "OpcUa", "serverEndpoint": "{{endpoint}}", {{entry}} } ] }
            """)!.AsObject();
        var tags = new TagsModule();
        Assert.True(tags.Initialize());
        var opc = new OpcServerModule();
        Assert.True(opc.Initialize(config));
        opc.SetTagManager(tags.TagManager);
        Assert.True(opc.Start());
        return (tags, opc, endpoint);
    }

    [Fact]
    public void TagsAreNodesBothWaysAndSessionsAreCounted()
    {
        using var project = new TestProject(Tags);
        var (tags, opc, endpoint) = Start("\"mode\": \"server\"");
        Assert.True(opc.IsRunning);

        // The using block closes the session, so the count can be checked after it.
        using (var client = new ClientSession(endpoint, new AnonymousIdentityToken()))
        {
            Assert.Equal(1, opc.ConnectedClientCount);
            tags.TagManager.SetExternalTagValue("Speed", 3.5);
            // The value, set as a double, reads back as a float because Speed is Float32.
            Assert.Equal(3.5f, client.ReadValue(Node("Speed")));

            // A client write that the tag accepts is applied to the tag.
            Assert.Equal(StatusCodes.Good, client.WriteValue(Node("Count"), 42));
            Assert.Equal(42, tags.TagManager.GetTag("Count")!.GetValue());

            // A value the tag refuses is not applied, and the client is told so.
            Assert.NotEqual(StatusCodes.Good, client.WriteValue(Node("Count"), "abc"));
            Assert.Equal(42, tags.TagManager.GetTag("Count")!.GetValue());
            // The node keeps 42 as well, so the node and the tag still agree.
            Assert.Equal(42, client.ReadValue(Node("Count")));
        }
        Assert.Equal(0, opc.ConnectedClientCount);

        opc.Stop();
        Assert.False(opc.IsRunning);
        // After Stop, opening a session throws InvalidOperationException, just as when no server
        // was started.
        Assert.Throws<InvalidOperationException>(() => new ClientSession(endpoint, new AnonymousIdentityToken()));
    }

    [Fact]
    public void OnlyExposedTagsBecomeNodes()
    {
        using var project = new TestProject(Tags);
        // exposedTags lists only Speed, so Count gets no node and reading it fails with
        // BadNodeIdUnknown.
        var (_, opc, endpoint) = Start("\"mode\": \"server\", \"exposedTags\": [\"Speed\"]");
        using var client = new ClientSession(endpoint, new AnonymousIdentityToken());
        // Speed was never written, so it reads as the Float32 default.
        Assert.Equal(0f, client.ReadValue(Node("Speed")));
        var ex = Assert.Throws<ServiceResultException>(() => client.ReadValue(Node("Count")));
        Assert.Equal(StatusCodes.BadNodeIdUnknown, ex.StatusCode);
        opc.Stop();
    }

    [Fact]
    public void WithoutAServerEntryNothingStarts()
    {
        using var project = new TestProject(Tags);
        // mode client gives no server entry. Start still returns true, but the server does not run
        // and Status says why.
        var (_, opc, endpoint) = Start("\"mode\": \"client\"");
        Assert.False(opc.IsRunning);
        Assert.Equal("No server config", opc.Status);
        Assert.Throws<InvalidOperationException>(() => new ClientSession(endpoint, new AnonymousIdentityToken()));
    }

    [Fact]
    public void UserNameSessionIsRefusedWhenOnlyAnonymousIsAllowed()
    {
        using var project = new TestProject(Tags);
        // Only anonymous tokens are allowed. A user-name token is rejected with
        // BadIdentityTokenRejected and is not counted, while an anonymous session is accepted and
        // counted.
        var (_, opc, endpoint) = Start("\"mode\": \"server\", \"allowedUserTokens\": [\"Anonymous\"]");
        var ex = Assert.Throws<ServiceResultException>(() =>
            new ClientSession(endpoint, new UserNameIdentityToken { UserName = "bob" }));
        Assert.Equal(StatusCodes.BadIdentityTokenRejected, ex.StatusCode);
        Assert.Equal(0, opc.ConnectedClientCount);
        using var anonymous = new ClientSession(endpoint, new AnonymousIdentityToken());
        Assert.Equal(1, opc.ConnectedClientCount);
        opc.Stop();
    }

    [Fact]
    public void UserNameSessionNeedsAConfiguredUserAndItsPassword()
    {
        using var project = new TestProject(Tags);
        // One configured user and password. A wrong password and an unknown user both get
        // BadUserAccessDenied, so the status does not tell the two cases apart.
        var (_, opc, endpoint) = Start("\"mode\": \"server\", \"users\": { \"operator\": \"s3cret\" }");
        foreach (var (user, password) in new[] { ("operator", "wrong"), ("intruder", "s3cret") })
        {
            var ex = Assert.Throws<ServiceResultException>(() =>
                new ClientSession(endpoint, new UserNameIdentityToken { UserName = user, DecryptedPassword = password }));
            Assert.Equal(StatusCodes.BadUserAccessDenied, ex.StatusCode);
        }
        Assert.Equal(0, opc.ConnectedClientCount);
        using var client = new ClientSession(endpoint, new UserNameIdentityToken { UserName = "operator", DecryptedPassword = "s3cret" });
        Assert.Equal(1, opc.ConnectedClientCount);
        opc.Stop();
    }

    [Fact]
    public void NodesStartWithTheValueTheirTagHolds()
    {
        // Gain is declared Float64 with the value 3, so its node starts at 3.0 as a double.
        using var project = new TestProject("""[ { "name": "Gain", "dataType": "Float64", "value": 3 } ]""");
        var (_, opc, endpoint) = Start("\"mode\": \"server\"");
        using var client = new ClientSession(endpoint, new AnonymousIdentityToken());
        Assert.Equal(3d, client.ReadValue(Node("Gain")));
        opc.Stop();
    }

    [Fact]
    public void NodesStartWithTheDefaultOfTheirDataType()
    {
        using var project = new TestProject(Tags);
        var (_, opc, endpoint) = Start("\"mode\": \"server\"");
        using var client = new ClientSession(endpoint, new AnonymousIdentityToken());
        // Tags without values read as their type's default: 0f, 0, false, and an empty string for
        // Text. Odd, with its unlisted type, reads 0f.
        Assert.Equal(new object?[] { 0f, 0, false, "", 0f },
            new[] { "Speed", "Count", "Run", "Text", "Odd" }.Select(t => client.ReadValue(Node(t))));
        opc.Stop();
    }
}
