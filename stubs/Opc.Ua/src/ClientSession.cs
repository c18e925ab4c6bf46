// Stand-in for the OPC UA stack's client side: the smallest in-process session to a running
// Opc.Ua.Server.StandardServer, found by its endpoint URL. No network protocol.
using Opc.Ua.Server;

namespace Opc.Ua;

public sealed class ClientSession : IDisposable
{
    private readonly SessionManager _sessions;
    private readonly MasterNodeManager _nodes;
    private readonly Server.Session _session;
    private bool _closed;

    /// <summary>Creates and activates a session; throws ServiceResultException when the token is refused.</summary>
    public ClientSession(string endpointUrl, UserIdentityToken identity)
    {
        (_sessions, _nodes) = StandardServer.Connect(endpointUrl);
        _session = _sessions.Open(identity);
    }

    public object? ReadValue(NodeId nodeId) => Find(nodeId).Value;

    public StatusCode WriteValue(NodeId nodeId, object value)
    {
        var node = Find(nodeId);
        if ((node.UserAccessLevel & AccessLevels.CurrentWrite) == 0) return StatusCodes.BadNotWritable;
        var (status, timestamp) = (StatusCodes.Good, DateTime.UtcNow);
        var result = node.OnWriteValue?.Invoke(new ServerSystemContext(), node, default, new QualifiedName(""),
            ref value, ref status, ref timestamp) ?? ServiceResult.Good;
        if (result.StatusCode != StatusCodes.Good) return result.StatusCode;
        (node.Value, node.StatusCode, node.Timestamp) = (value, status, timestamp);
        return StatusCodes.Good;
    }

    public void Dispose()
    {
        if (!_closed) _sessions.Close(_session);
        _closed = true;
    }

    private BaseDataVariableState Find(NodeId nodeId) =>
        _closed ? throw new ServiceResultException(StatusCodes.BadSessionNotActivated)
            : _nodes.Find(nodeId) as BaseDataVariableState ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
}
