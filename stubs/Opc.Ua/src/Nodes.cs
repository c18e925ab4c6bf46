// Stand-in for the OPC UA stack (Opc.Ua): the node states of an address space, only as far as
// Runtime.Modules.OPCServer uses them.
namespace Opc.Ua;

public interface ISystemContext { }
public interface INodeIdFactory { NodeId New(ISystemContext context, NodeState node); }
public interface IReference { }
public sealed record NodeStateReference(NodeId ReferenceTypeId, bool IsInverse, NodeId TargetId) : IReference;

public delegate ServiceResult NodeValueEventHandler(ISystemContext context, NodeState node, NumericRange indexRange,
    QualifiedName dataEncoding, ref object value, ref StatusCode statusCode, ref DateTime timestamp);

public abstract class NodeState
{
    private readonly List<BaseInstanceState> _children = new();
    private readonly List<IReference> _references = new();

    public NodeId NodeId { get; set; } = new(0u);
    public string SymbolicName { get; set; } = "";
    public QualifiedName? BrowseName { get; set; }
    public LocalizedText? DisplayName { get; set; }
    public uint WriteMask { get; set; }
    public uint UserWriteMask { get; set; }
    internal IReadOnlyList<BaseInstanceState> Children => _children;

    public void AddChild(BaseInstanceState child) => _children.Add(child);

    /// <summary>
    /// References are only stored here, and nothing in this stub reads them back; the real stack
    /// exposes a node's references to browsing clients.
    /// </summary>
    public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) =>
        _references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));

    // Reports changes to monitored items; this stand-in keeps no subscriptions, so nothing is pending.
    public void ClearChangeMasks(ISystemContext context, bool includeChildren) { }
}

public abstract class BaseInstanceState(NodeState? parent) : NodeState
{
    public NodeState? Parent { get; } = parent;
    public NodeId? ReferenceTypeId { get; set; }
    public NodeId? TypeDefinitionId { get; set; }
}

public class BaseObjectState(NodeState? parent) : BaseInstanceState(parent)
{
    public byte EventNotifier { get; set; }
}

public class FolderState(NodeState? parent) : BaseObjectState(parent) { }

public class BaseDataVariableState(NodeState? parent) : BaseInstanceState(parent)
{
    public object? Value { get; set; }
    public NodeId? DataType { get; set; }
    public int ValueRank { get; set; }
    public byte AccessLevel { get; set; }
    public byte UserAccessLevel { get; set; }
    public StatusCode StatusCode { get; set; }
    public DateTime Timestamp { get; set; }
    public NodeValueEventHandler? OnWriteValue { get; set; }
}
