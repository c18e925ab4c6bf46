/*
 * Builds an OPC UA address space holding a "Tags" folder under Objects, with one read/write scalar
 * variable per tag definition. CreateAddressSpace must run first, because WriteTag only finds
 * nodes that it has registered by tag name. Engine values enter through WriteTag under the
 * manager's Lock. Client writes leave through a per-tag handler that forwards them to
 * WriteCallback. Node lookups resolve only predefined nodes in this manager's namespace. Data type
 * strings map case-insensitively to OPC UA type ids and default values, and unknown types fall
 * back to Float and 0.0f.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Opc.Ua;
using Opc.Ua.Server;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Server;

/// <summary>
/// Custom node manager that exposes engine tags as OPC UA variables.
/// Tags are registered under an "Objects/Tags" folder in the address space.
/// </summary>
public sealed class TagNodeManager : CustomNodeManager2
{
    /// <summary>
    /// Maps the raw tag name, without the "Tag." prefix, to its node. It is filled by
    /// CreateTagVariable, read by WriteTag and emptied by DeleteAddressSpace. A later definition
    /// with the same name replaces the entry.
    /// </summary>
    private readonly Dictionary<string, BaseDataVariableState> _tagNodes = new();
    private readonly List<TagDefinition> _tagDefinitions;

    /// <summary>
    /// Callback invoked when an OPC client writes to a tag node.
    /// Parameters: tagName, newValue. Set by the parent module.
    /// </summary>
    public Action<string, object>? WriteCallback { get; set; }

    /// <summary>
    /// Stays null until CreateAddressSpace runs, and CreateTagVariable skips every tag while it is
    /// null.
    /// </summary>
    private FolderState? _tagsFolder;

    public TagNodeManager(
        IServerInternal server,
        ApplicationConfiguration configuration,
        string namespaceUri,
        List<TagDefinition> tagDefinitions)
        : base(server, configuration, namespaceUri)
    {
        _tagDefinitions = tagDefinitions;
        // Makes the New override below supply ids for child nodes created through this manager's
        // system context.
        SystemContext.NodeIdFactory = this;
    }

    // ──────────────────────────────────────────────────────────────────
    // INodeIdFactory — child nodes get NodeId("<parentId>_<SymbolicName>")
    // ──────────────────────────────────────────────────────────────────

    public override NodeId New(ISystemContext context, NodeState node)
    {
        if (node is BaseInstanceState instance)
        {
            // Only parents with string identifiers get a composed id; for example, parent "Tags"
            // and child "X" give "Tags_X" in the parent's namespace.
            if (instance.Parent?.NodeId.Identifier is string parentId)
            {
                return new NodeId(parentId + "_" + node.SymbolicName, instance.Parent.NodeId.NamespaceIndex);
            }
        }

        // Any other node keeps the NodeId it already has.
        return node.NodeId;
    }

    // ──────────────────────────────────────────────────────────────────
    // Address space creation
    // ──────────────────────────────────────────────────────────────────

    public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        // This is the same Lock taken by GetManagerHandle, WriteTag and DeleteAddressSpace, so
        // lookups and writes never see a half-built folder.
        lock (Lock)
        {
            // Get or create Objects folder references
            if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out var references))
            {
                // A list is created when no other reference to the Objects folder exists yet, so
                // the forward reference below has a place to go.
                references = new List<IReference>();
                externalReferences[ObjectIds.ObjectsFolder] = references;
            }

            // Create Tags folder
            _tagsFolder = new FolderState(null)
            {
                SymbolicName = "Tags",
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                TypeDefinitionId = ObjectTypeIds.FolderType,
                NodeId = new NodeId("Tags", NamespaceIndex),
                BrowseName = new QualifiedName("Tags", NamespaceIndex),
                DisplayName = new LocalizedText("Tags"),
                WriteMask = 0,
                UserWriteMask = 0,
                EventNotifier = 0
            };

            // This inverse reference points from Tags up to Objects.
            _tagsFolder.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);

            // The matching forward reference from Objects down to Tags is handed back through
            // externalReferences, because the Objects folder is not one of this manager's nodes.
            references.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, _tagsFolder.NodeId));

            // Create variable nodes for each tag
            foreach (var tag in _tagDefinitions)
            {
                // Definitions with an empty name are skipped inside CreateTagVariable.
                CreateTagVariable(tag);
            }

            // The folder is registered only after all variables are attached, so its children are
            // added along with it.
            AddPredefinedNode(SystemContext, _tagsFolder);
        }
    }

    public override void DeleteAddressSpace()
    {
        lock (Lock)
        {
            // Only the name map is cleared; after this, WriteTag returns without doing anything.
            _tagNodes.Clear();
        }
    }

    protected override NodeHandle? GetManagerHandle(
        ServerSystemContext context,
        NodeId nodeId,
        IDictionary<NodeId, NodeState> cache)
    {
        lock (Lock)
        {
            // Ids from other namespaces get null so that other node managers can resolve them.
            if (!IsNodeIdInNamespace(nodeId))
            {
                return null;
            }

            // Only registered nodes are known here, so an unknown id in this namespace also yields
            // null.
            if (!PredefinedNodes.TryGetValue(nodeId, out var node))
            {
                return null;
            }

            return new NodeHandle
            {
                NodeId = nodeId,
                Node = node,
                Validated = true
            };
        }
    }

    protected override NodeState? ValidateNode(
        ServerSystemContext context,
        NodeHandle handle,
        IDictionary<NodeId, NodeState> cache)
    {
        // Handles built above are always marked Validated, so their node is returned; a null
        // handle gives null.
        return handle?.Validated == true ? handle.Node : null;
    }

    /// <summary>
    /// Updates the value of a tag node. Called when engine tags change.
    /// </summary>
    public void WriteTag(string tagName, object value)
    {
        lock (Lock)
        {
            // Unknown names are ignored silently, and so is every name before CreateAddressSpace
            // runs.
            if (!_tagNodes.TryGetValue(tagName, out var node))
            {
                return;
            }

            // The value is stored as given, without converting it to the node's DataType.
            node.Value = value;
            node.Timestamp = DateTime.UtcNow;
            // Passing false keeps this to the variable itself and not its children when reporting
            // the new value and timestamp to monitored items.
            node.ClearChangeMasks(SystemContext, false);
        }
    }

    private void CreateTagVariable(TagDefinition tag)
    {
        if (string.IsNullOrEmpty(tag.Name) || _tagsFolder == null)
        {
            return;
        }

        // For example, "Pump1" becomes "Tag.Pump1", which is used as the symbolic name, NodeId,
        // browse name and display name.
        var nodeName = "Tag." + tag.Name;
        // The lookup ignores case, and an unrecognized type string maps to Float.
        var dataTypeId = DataTypeMap.GetValueOrDefault(tag.DataType, DataTypeIds.Float);

        var variable = new BaseDataVariableState(_tagsFolder)
        {
            SymbolicName = nodeName,
            ReferenceTypeId = ReferenceTypeIds.Organizes,
            TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
            NodeId = new NodeId(nodeName, NamespaceIndex),
            BrowseName = new QualifiedName(nodeName, NamespaceIndex),
            DisplayName = new LocalizedText(nodeName),
            DataType = dataTypeId,
            ValueRank = ValueRanks.Scalar,
            AccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite,
            UserAccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite,
            Value = GetDefaultValue(tag.DataType),
            StatusCode = StatusCodes.Good,
            Timestamp = DateTime.UtcNow
        };

        // Attach a write handler
        variable.OnWriteValue = CreateWriteHandler(tag.Name);

        _tagsFolder.AddChild(variable);
        // The map is keyed by the plain tag name, so WriteTag callers do not add the prefix.
        _tagNodes[tag.Name] = variable;
    }

    private NodeValueEventHandler CreateWriteHandler(string tagName)
    {
        // The written value is passed on to the host. Good lets the server's write handling set the
        // node's own value; a failed callback returns a Bad status, so the node keeps its value.
        return (ISystemContext context, NodeState node, NumericRange indexRange, QualifiedName dataEncoding,
            ref object value, ref StatusCode statusCode, ref DateTime timestamp) =>
        {
            // Forward the write to the module
            try
            {
                // If no callback is set, the write still returns Good without being forwarded
                // anywhere.
                WriteCallback?.Invoke(tagName, value);
            }
            catch (Exception ex)
            {
                // The client is told the write failed.
                Trace.TraceError("[TagNodeManager] Write callback error for '{0}': {1}", tagName, ex.Message);
                return new ServiceResult(StatusCodes.BadUnexpectedError);
            }

            return ServiceResult.Good;
        };
    }

    /// <summary>
    /// The type string is lowercased before matching, so "Int16" gives (short)0. An unknown type
    /// gives 0.0f, which agrees with the Float fallback in DataTypeMap.
    /// </summary>
    private static object GetDefaultValue(string dataType) => dataType.ToLowerInvariant() switch
    {
        "bit" or "bool" or "boolean" => false,
        "float32" or "float" => 0.0f,
        "float64" or "double" => 0.0,
        "int16" => (short)0,
        "int32" => 0,
        "uint16" => (ushort)0,
        "uint32" => 0u,
        "string" => "",
        _ => 0.0f
    };

    /// <summary>
    /// The keys are the same aliases GetDefaultValue accepts, compared case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, NodeId> DataTypeMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bit"] = DataTypeIds.Boolean,
        ["Bool"] = DataTypeIds.Boolean,
        ["Boolean"] = DataTypeIds.Boolean,
        ["Float32"] = DataTypeIds.Float,
        ["Float"] = DataTypeIds.Float,
        ["Double"] = DataTypeIds.Double,
        ["Float64"] = DataTypeIds.Double,
        ["Int16"] = DataTypeIds.Int16,
        ["Int32"] = DataTypeIds.Int32,
        ["UInt16"] = DataTypeIds.UInt16,
        ["UInt32"] = DataTypeIds.UInt32,
        ["String"] = DataTypeIds.String
    };
}
