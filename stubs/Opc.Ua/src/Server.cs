// Stand-in for the OPC UA stack's server side (Opc.Ua.Server), only as far as
// Runtime.Modules.OPCServer uses it. Reached in-process by endpoint URL through Opc.Ua.ClientSession.
using System.Collections.Concurrent;

namespace Opc.Ua.Server;

public sealed class ServerProperties
{
    public string? ManufacturerName, ProductName, ProductUri, SoftwareVersion, BuildNumber;
    public DateTime BuildDate;
}

public enum SessionEventReason { Created, Activated, Closing }
public delegate void SessionEventHandler(ISession session, SessionEventReason reason);
public delegate void ImpersonateEventHandler(object sender, ImpersonateEventArgs e);

public sealed class ImpersonateEventArgs(UserIdentityToken newIdentity) : EventArgs
{
    public UserIdentityToken NewIdentity { get; } = newIdentity;
    public UserIdentity? Identity { get; set; }
}

public interface ISession { UserIdentity? Identity { get; } }
public sealed class Session : ISession { public UserIdentity? Identity { get; internal set; } }

public sealed class SessionManager(IEnumerable<UserTokenPolicy> allowed)
{
    private readonly List<Session> _sessions = new();
    public event SessionEventHandler? SessionCreated, SessionActivated, SessionClosing;
    public event ImpersonateEventHandler? ImpersonateUser;

    internal Session Open(UserIdentityToken token)
    {
        var session = new Session();
        lock (_sessions) _sessions.Add(session);
        SessionCreated?.Invoke(session, SessionEventReason.Created);
        if (!allowed.Any(p => p.TokenType == token.TokenType))
        {
            Close(session);
            throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected);
        }
        var args = new ImpersonateEventArgs(token);
        try { ImpersonateUser?.Invoke(this, args); }
        catch { Close(session); throw; }
        session.Identity = args.Identity ?? new UserIdentity();
        SessionActivated?.Invoke(session, SessionEventReason.Activated);
        return session;
    }

    internal void Close(Session session)
    {
        lock (_sessions)
            if (!_sessions.Remove(session)) return;
        SessionClosing?.Invoke(session, SessionEventReason.Closing);
    }

    internal void CloseAll()
    {
        Session[] open;
        lock (_sessions) open = _sessions.ToArray();
        foreach (var session in open) Close(session);
    }
}

public interface IServerInternal { SessionManager SessionManager { get; } List<string> NamespaceUris { get; } }

internal sealed class ServerInternal(ApplicationConfiguration configuration) : IServerInternal
{
    public SessionManager SessionManager { get; } = new(configuration.ServerConfiguration.UserTokenPolicies);
    public List<string> NamespaceUris { get; } = new() { "http://opcfoundation.org/UA/" };
}

public interface INodeManager
{
    void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
    void DeleteAddressSpace();
    NodeState? Find(NodeId nodeId);
}

public sealed class NodeHandle { public NodeId? NodeId; public NodeState? Node; public bool Validated; }
public sealed class ServerSystemContext : ISystemContext { public INodeIdFactory? NodeIdFactory { get; set; } }

public class CustomNodeManager2 : INodeManager, INodeIdFactory
{
    public CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, string namespaceUri)
    {
        if (!server.NamespaceUris.Contains(namespaceUri)) server.NamespaceUris.Add(namespaceUri);
        NamespaceIndex = (ushort)server.NamespaceUris.IndexOf(namespaceUri);
    }

    public ServerSystemContext SystemContext { get; } = new();
    public ushort NamespaceIndex { get; }
    public object Lock { get; } = new();
    protected Dictionary<NodeId, NodeState> PredefinedNodes { get; } = new();

    public virtual NodeId New(ISystemContext context, NodeState node) => node.NodeId;
    public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }
    public virtual void DeleteAddressSpace() { }
    protected bool IsNodeIdInNamespace(NodeId nodeId) => nodeId.NamespaceIndex == NamespaceIndex;

    protected void AddPredefinedNode(ISystemContext context, NodeState node)
    {
        PredefinedNodes[node.NodeId] = node;
        foreach (var child in node.Children) AddPredefinedNode(context, child);
    }

    protected virtual NodeHandle? GetManagerHandle(ServerSystemContext context, NodeId nodeId,
        IDictionary<NodeId, NodeState> cache) => null;

    protected virtual NodeState? ValidateNode(ServerSystemContext context, NodeHandle handle,
        IDictionary<NodeId, NodeState> cache) => null;

    public NodeState? Find(NodeId nodeId)
    {
        var cache = new Dictionary<NodeId, NodeState>();
        var handle = GetManagerHandle(SystemContext, nodeId, cache);
        return handle == null ? null : ValidateNode(SystemContext, handle, cache);
    }
}

public class MasterNodeManager
{
    private readonly INodeManager[] _managers;

    /// <summary>
    /// This stub keeps only the additional managers and ignores the server, configuration and
    /// dynamic namespace. The real MasterNodeManager also creates the core managers for the
    /// standard address space, so here Find reaches custom managers alone.
    /// </summary>
    public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration,
        string? dynamicNamespaceUri, params INodeManager[] additionalManagers) => _managers = additionalManagers;

    internal void Startup()
    {
        var externalReferences = new Dictionary<NodeId, IList<IReference>>();
        foreach (var manager in _managers) manager.CreateAddressSpace(externalReferences);
    }

    internal void Shutdown() { foreach (var manager in _managers) manager.DeleteAddressSpace(); }
    internal NodeState? Find(NodeId nodeId) => _managers.Select(m => m.Find(nodeId)).FirstOrDefault(n => n != null);
}

public class StandardServer
{
    private static readonly ConcurrentDictionary<string, StandardServer> Running = new();
    private ServerInternal? _server;
    private MasterNodeManager? _master;

    public void Start(ApplicationConfiguration configuration)
    {
        foreach (var url in configuration.ServerConfiguration.BaseAddresses)
            if (!Running.TryAdd(url, this)) { Stop(); throw new InvalidOperationException($"Endpoint in use: {url}"); }
        OnServerStarting(configuration);
        // The server properties are built and discarded here, whereas the real StandardServer
        // keeps them and reports them as the server's build information.
        _ = LoadServerProperties();
        _server = new ServerInternal(configuration);
        _master = CreateMasterNodeManager(_server, configuration);
        _master.Startup();
        OnServerStarted(_server);
    }

    public void Stop()
    {
        foreach (var entry in Running.Where(e => e.Value == this)) Running.TryRemove(entry);
        _server?.SessionManager.CloseAll();
        _master?.Shutdown();
        (_server, _master) = (null, null);
    }

    protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
        new(server, configuration, null);
    protected virtual ServerProperties LoadServerProperties() => new();
    protected virtual void OnServerStarting(ApplicationConfiguration configuration) { }
    protected virtual void OnServerStarted(IServerInternal server) { }

    internal static (SessionManager, MasterNodeManager) Connect(string endpointUrl) =>
        Running.TryGetValue(endpointUrl, out var s) && s._server != null && s._master != null
            ? (s._server.SessionManager, s._master)
            : throw new InvalidOperationException($"No server at {endpointUrl}");
}
