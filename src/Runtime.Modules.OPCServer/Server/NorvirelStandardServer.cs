/*
 * Extends the OPC UA SDK's StandardServer to expose a single TagNodeManager built from configured
 * tag definitions, check UserName logins against a user table, and track sessions. Configure must
 * run before the server starts, because CreateMasterNodeManager reads the stored definitions and
 * namespace while the base server starts up. Once started, session events update the active
 * session counter and a bag of connection events. OnImpersonateUser decides which identities are
 * accepted.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using Opc.Ua;
using Opc.Ua.Server;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Server;

public sealed class NorvirelStandardServer : StandardServer
{
    private List<TagDefinition> _tagDefinitions = new();
    private TagNodeManager? _tagNodeManager;
    private string _namespaceUri = "http://norvirel/opcua";
    /// <summary>
    /// Changed with Interlocked, since session events may arrive on different threads.
    /// </summary>
    private int _activeSessionCount;
    private Dictionary<string, string> _users = new();

    /// <summary>
    /// A concurrent bag for the same reason: events are added from server and session callbacks.
    /// </summary>
    private readonly ConcurrentBag<ConnectionEvent> _connectionEvents = new();

    public TagNodeManager? NodeManager => _tagNodeManager;
    /// <summary>
    /// Clamped at zero in case closings outnumber the creations that were counted.
    /// </summary>
    public int ActiveSessionCount => Math.Max(0, _activeSessionCount);

    public void Configure(List<TagDefinition> tagDefinitions, string namespaceUri, Dictionary<string, string>? users = null)
    {
        _tagDefinitions = tagDefinitions;
        _namespaceUri = namespaceUri;
        // With no users given the table is empty, so every UserName login is refused.
        _users = users ?? new();
    }

    protected override MasterNodeManager CreateMasterNodeManager(
        IServerInternal server, ApplicationConfiguration configuration)
    {
        Trace.TraceInformation(
            "TagNodeManager: creating with {0} tag definitions.", _tagDefinitions.Count);

        // Stored so NodeManager can hand it out; it is the only custom node manager given to the
        // master manager.
        _tagNodeManager = new TagNodeManager(server, configuration, _namespaceUri, _tagDefinitions);

        return new MasterNodeManager(
            server, configuration, null, new INodeManager[] { _tagNodeManager });
    }

    protected override ServerProperties LoadServerProperties()
    {
        // Fixed identity values; the values passed to Configure are not used here.
        return new ServerProperties
        {
            ManufacturerName = "Norvirel",
            ProductName      = "Norvirel OPC UA Server",
            ProductUri       = "http://norvirel/opcua",
            SoftwareVersion  = Utils.GetAssemblySoftwareVersion(),
            BuildNumber      = Utils.GetAssemblyBuildNumber(),
            BuildDate        = Utils.GetAssemblyTimestamp()
        };
    }

    protected override void OnServerStarting(ApplicationConfiguration configuration)
    {
        base.OnServerStarting(configuration);
        _connectionEvents.Add(new ConnectionEvent(DateTime.Now, "Server starting"));
    }

    protected override void OnServerStarted(IServerInternal server)
    {
        base.OnServerStarted(server);
        _connectionEvents.Add(new ConnectionEvent(DateTime.Now, "Server started"));

        // A failure here is only logged. The server keeps running, but sessions are then neither
        // counted nor checked by this class.
        try
        {
            server.SessionManager.SessionActivated += OnSessionActivated;
            server.SessionManager.SessionCreated   += OnSessionCreated;
            server.SessionManager.SessionClosing   += OnSessionClosing;
            server.SessionManager.ImpersonateUser  += OnImpersonateUser;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Could not subscribe to session events: {0}", ex.Message);
        }
    }

    private void OnImpersonateUser(object sender, ImpersonateEventArgs e)
    {
        if (e.NewIdentity is UserNameIdentityToken usernameToken)
        {
            // The user name must be a key of the table (case-sensitive) and the decrypted password
            // must equal the stored value. Otherwise activation is refused with
            // BadUserAccessDenied.
            if (!_users.TryGetValue(usernameToken.UserName, out var password) || password != usernameToken.DecryptedPassword)
                throw new ServiceResultException(StatusCodes.BadUserAccessDenied);
            e.Identity = new UserIdentity(usernameToken);
            Trace.TraceInformation("[NorvirelStandardServer] User authenticated: {0}", usernameToken.UserName);
        }
        else if (e.NewIdentity is AnonymousIdentityToken)
        {
            // Anonymous tokens get an empty identity; any other token type leaves e.Identity as it
            // was.
            e.Identity = new UserIdentity();
        }
    }

    private void OnSessionCreated(ISession session, SessionEventReason reason)
    {
        Interlocked.Increment(ref _activeSessionCount);
        _connectionEvents.Add(new ConnectionEvent(DateTime.Now, $"Client connected — {session.Identity?.DisplayName ?? "Anonymous"}"));
    }

    private void OnSessionActivated(ISession session, SessionEventReason reason)
    {
        _connectionEvents.Add(new ConnectionEvent(DateTime.Now, $"Session activated — {session.Identity?.DisplayName ?? "Anonymous"}"));
    }

    private void OnSessionClosing(ISession session, SessionEventReason reason)
    {
        Interlocked.Decrement(ref _activeSessionCount);
        _connectionEvents.Add(new ConnectionEvent(DateTime.Now, $"Session closed — {session.Identity?.DisplayName ?? "Anonymous"}"));
    }
}
