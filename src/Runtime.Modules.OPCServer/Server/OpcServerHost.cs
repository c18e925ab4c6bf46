/*
 * Hosts a single OPC UA server instance. StartAsync stops any previous server, builds an
 * ApplicationConfiguration from the endpoint and the allowed user token types, then configures and
 * starts a new server with the tag definitions. Tag writes and the client count go through the
 * current server; with none running, writes do nothing and the count is 0.
 */
using Opc.Ua;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Server;

/// <summary>
/// Builds the server configuration, runs one NorvirelStandardServer and passes tag values to its nodes.
/// </summary>
public sealed class OpcServerHost
{
    private NorvirelStandardServer? _server;

    public TagNodeManager? NodeManager => _server?.NodeManager;
    public int ConnectedClientCount => _server?.ActiveSessionCount ?? 0;

    public Task StartAsync(List<TagDefinition> tagDefinitions, string endpoint, string serverName,
        string namespaceUri, List<string> allowedUserTokens, Dictionary<string, string>? users = null)
    {
        Stop();
        var configuration = new ApplicationConfiguration { ApplicationName = serverName };
        configuration.ServerConfiguration.BaseAddresses.Add(endpoint);
        foreach (var token in allowedUserTokens)
        {
            // Token names match case-insensitively, so "anonymous" gives Anonymous; a name that is
            // not a UserTokenType is skipped.
            if (Enum.TryParse<UserTokenType>(token, true, out var type))
                configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(type));
        }

        var server = new NorvirelStandardServer();
        server.Configure(tagDefinitions, namespaceUri, users);
        server.Start(configuration);
        _server = server;
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _server?.Stop();
        _server = null;
    }

    public void WriteTag(string tagName, object value) => NodeManager?.WriteTag(tagName, value);
}
