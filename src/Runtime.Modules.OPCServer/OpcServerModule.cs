/*
 * Reads the OPC UA server entry from the runtime's JSON configuration, publishes TagManager tags
 * as nodes of a hosted OPC UA server, and keeps both sides in step. Initialize only parses
 * settings. Start builds one tag definition per exposed tag and starts the host synchronously. It
 * then routes node writes back into the TagManager and tag changes out to the nodes. SetTagManager
 * must be called before Start, otherwise a configured Start reports an error and fails. Stop drops
 * the tag subscriptions before stopping the host.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;
using Runtime.Modules.OPCServer.Models;
using Runtime.Modules.OPCServer.Server;

namespace Runtime.Modules.OPCServer;

public sealed class OpcServerModule : ModuleBase
{
    private readonly OpcServerHost _host = new();
    private TagManager? _tagManager;
    /// <summary>
    /// Holds the disposables returned by TagManager.Subscribe, one per exposed tag; disposing them
    /// in UnwireTagSubscriptions ends the change notifications.
    /// </summary>
    private readonly List<IDisposable> _tagSubscriptions = new();

    private string _endpoint = "opc.tcp://0.0.0.0:4840/";
    private string _serverName = "Norvirel OPC UA Server";
    private string _namespaceUri = "http://norvirel/opcua";
    private List<string> _allowedUserTokens = new() { "Anonymous", "UserName", "Certificate" };
    /// <summary>
    /// An empty list means every tag the TagManager knows is exposed; otherwise only the names
    /// listed here are exposed, compared exactly.
    /// </summary>
    private List<string> _exposedTags = new();
    private readonly Dictionary<string, string> _users = new();
    /// <summary>
    /// Set only when Initialize found a server entry; Start uses it to decide whether to run at
    /// all.
    /// </summary>
    private bool _serverConfigured;

    public override string ModuleName => "OpcUaServerModule";
    public int ConnectedClientCount => _host.ConnectedClientCount;

    public void SetTagManager(TagManager tagManager) => _tagManager = tagManager;

    public override bool Initialize(JsonObject? config = null)
    {
        // Reset first so that a later Initialize without a server entry leaves the module
        // unconfigured instead of keeping an earlier configuration.
        _serverConfigured = false;

        // A missing config still counts as success; Start will then only set the status "No server
        // config".
        if (config == null)
        {
            RaiseInitialized();
            return true;
        }

        var root = FindServerEntry(config);
        if (root == null)
        {
            Trace.WriteLine("[OpcUaServerModule] No OPC UA server entry found in config.");
            RaiseInitialized();
            return true;
        }

        // Settings may sit under "settings", under "config", or directly on the entry itself.
        var settingsObj = root["settings"] as JsonObject
                       ?? root["config"] as JsonObject
                       ?? root;

        // serverEndpoint wins over endpointUrl; with neither, the default endpoint on port 4840 of
        // all interfaces is used.
        _endpoint = settingsObj["serverEndpoint"]?.GetValue<string>()
                 ?? settingsObj["endpointUrl"]?.GetValue<string>()
                 ?? "opc.tcp://0.0.0.0:4840/";
        _serverName = settingsObj["serverName"]?.GetValue<string>()
                   ?? "Norvirel OPC UA Server";
        _namespaceUri = settingsObj["namespaceUri"]?.GetValue<string>()
                     ?? "http://norvirel/opcua";

        _allowedUserTokens.Clear();
        if (settingsObj["allowedUserTokens"] is JsonArray tokensArr)
        {
            foreach (var val in tokensArr)
            {
                var s = val?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(s))
                    _allowedUserTokens.Add(s);
            }
        }
        // Blank entries are skipped, and an absent or all-blank list falls back to all three token
        // types, so the list is never empty.
        if (_allowedUserTokens.Count == 0)
            _allowedUserTokens.AddRange(new[] { "Anonymous", "UserName", "Certificate" });

        // UserName sessions are accepted only for these accounts: { "<user name>": "<password>" }.
        _users.Clear();
        if (settingsObj["users"] is JsonObject usersObj)
        {
            // A null password is stored as an empty string.
            foreach (var (user, password) in usersObj)
                _users[user] = password?.GetValue<string>() ?? "";
        }

        _exposedTags.Clear();
        // Unlike the other settings, exposedTags is read from the entry itself, not from the
        // settings object.
        if (root["exposedTags"] is JsonArray tagsArr)
        {
            foreach (var val in tagsArr)
            {
                var s = val?.GetValue<string>();
                if (!string.IsNullOrEmpty(s))
                    _exposedTags.Add(s);
            }
        }

        _serverConfigured = true;
        Trace.WriteLine($"[OpcUaServerModule] Configured: endpoint={_endpoint}, name={_serverName}, " +
                         $"namespace={_namespaceUri}, exposedTags={_exposedTags.Count}");
        RaiseInitialized();
        return true;
    }

    public override bool Start()
    {
        // Without a server entry the module stays idle yet reports success, so an absent OPC UA
        // server is not treated as a failure.
        if (!_serverConfigured)
        {
            SetStatus("No server config");
            return true;
        }

        if (_tagManager == null)
        {
            RaiseError("TagManager not set");
            return false;
        }

        try
        {
            var tags = BuildTagDefinitions();
            Trace.WriteLine($"[OpcUaServerModule] Starting server with {tags.Count} tag(s) on {_endpoint}");

            // Blocks until the async start completes; any exception it throws lands in the catch
            // below.
            _host.StartAsync(
                tagDefinitions: tags,
                endpoint: _endpoint,
                serverName: _serverName,
                namespaceUri: _namespaceUri,
                allowedUserTokens: _allowedUserTokens,
                users: _users
            ).GetAwaiter().GetResult();

            // Wired only after the host has started, since the node manager is taken from the host
            // at this point. Both wiring steps sit inside the try, so their failures also make
            // Start return false.
            WireWriteCallback();
            WireTagSubscriptions();
            SetRunning(true);
            SetStatus($"Running on {_endpoint} ({tags.Count} tags)");
            return true;
        }
        catch (Exception ex)
        {
            // Appends the inner exception's message, giving e.g. "A -> B", so the reported error
            // carries both messages.
            var errMsg = ex.InnerException != null
                ? $"{ex.Message} -> {ex.InnerException.Message}"
                : ex.Message;
            RaiseError($"Failed to start OPC server: {errMsg}");
            Trace.TraceError("[OpcUaServerModule] Start error: {0}", ex);
            Trace.WriteLine($"[OpcUaServerModule] OPC SERVER FAILED: {errMsg}");
            Trace.WriteLine(ex.StackTrace);
            if (ex.InnerException != null)
                Trace.WriteLine($"[OpcUaServerModule] Inner: {ex.InnerException}");
            return false;
        }
    }

    public override void Stop()
    {
        // Subscriptions go first so that no tag change tries to update a node of a host that is
        // stopping.
        UnwireTagSubscriptions();
        _host.Stop();
        SetRunning(false);
    }

    private List<TagDefinition> BuildTagDefinitions()
    {
        var defs = new List<TagDefinition>();
        if (_tagManager == null) return defs;

        var allTags = _tagManager.GetTagNames();
        foreach (var name in allTags)
        {
            // Uses the same filter as WireTagSubscriptions, so every published node also gets
            // change updates.
            if (_exposedTags.Count > 0 && !_exposedTags.Contains(name))
                continue;

            var tag = _tagManager.GetTag(name);
            if (tag == null) continue;

            defs.Add(new TagDefinition
            {
                Name     = tag.Name,
                Address  = tag.Address ?? "",
                DataType = string.IsNullOrEmpty(tag.DataType) ? "Float32" : tag.DataType
            });
        }

        return defs;
    }

    private void WireWriteCallback()
    {
        var nodeManager = _host.NodeManager;
        if (nodeManager == null || _tagManager == null) return;

        // Runs when an OPC UA client writes a node. The value goes into the TagManager with Good
        // quality, and a refusal is turned into an exception so the write does not pass silently.
        nodeManager.WriteCallback = (tagName, value) =>
        {
            if (!_tagManager.SetExternalTagValue(tagName, value, TagQuality.Good))
                throw new ArgumentException($"Tag '{tagName}' refused the value '{value}'");
        };
    }

    private void WireTagSubscriptions()
    {
        // Clears earlier subscriptions first, so calling this again does not leave two callbacks
        // per tag.
        UnwireTagSubscriptions();
        if (_tagManager == null) return;

        var allTags = _tagManager.GetTagNames();
        foreach (var name in allTags)
        {
            if (_exposedTags.Count > 0 && !_exposedTags.Contains(name))
                continue;

            var sub = _tagManager.Subscribe(name, (tagName, value, _) =>
            {
                try
                {
                    // A null tag value is replaced by a zero of the tag's type. Failures are only
                    // logged, so the exception does not propagate out of the callback into the
                    // TagManager.
                    _host.WriteTag(tagName, value ?? GetDefaultForTag(tagName));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("[OpcUaServerModule] Could not update node of '{0}': {1}", tagName, ex.Message);
                }
            });
            _tagSubscriptions.Add(sub);
            // Pushes the current value once so nodes do not wait for the first change; a null
            // value skips this and leaves the node as created.
            if (_tagManager.GetTag(name)?.GetValue() is { } current)
                _host.WriteTag(name, current);
        }

        Trace.WriteLine($"[OpcUaServerModule] Wired {_tagSubscriptions.Count} tag subscription(s) to OPC server");
    }

    private void UnwireTagSubscriptions()
    {
        foreach (var sub in _tagSubscriptions)
            sub.Dispose();
        _tagSubscriptions.Clear();
    }

    private object GetDefaultForTag(string tagName)
    {
        var tag = _tagManager?.GetTag(tagName);
        // Matches the data type case-insensitively, e.g. "Int16" gives (short)0 and "Bool" gives
        // false. Unknown types or missing tags give 0f, matching the Float32 default used when
        // building definitions.
        return tag?.DataType?.ToLowerInvariant() switch
        {
            "bit" or "bool" or "boolean"   => false,
            "float32" or "float"           => 0f,
            "float64" or "double"          => 0d,
            "int16"                        => (short)0,
            "int32"                        => 0,
            "uint16"                       => (ushort)0,
            "uint32"                       => (uint)0,
            "string"                       => "",
            _                              => 0f,
        };
    }

    /// <summary>
    /// Returns the first OPC UA entry whose mode is "server". It searches communication_modules, or
    /// modules when that key is not an array.
    /// </summary>
    private static JsonObject? FindServerEntry(JsonObject config)
    {
        var arr = config["communication_modules"] as JsonArray
               ?? config["modules"] as JsonArray;
        if (arr == null) return null;

        foreach (var el in arr)
        {
            if (el is not JsonObject obj) continue;
            var typeName = obj["type"]?.GetValue<string>() ?? "";
            if (!IsOpcUaType(typeName)) continue;

            // mode is looked up in the same settings/config/entry order as Initialize, then on the
            // entry itself, and defaults to "client", so entries without a mode are skipped.
            var mode = (obj["settings"] as JsonObject
                         ?? obj["config"] as JsonObject
                         ?? obj)["mode"]?.GetValue<string>()
                        ?? obj["mode"]?.GetValue<string>()
                        ?? "client";

            if (mode.Equals("server", StringComparison.OrdinalIgnoreCase))
                return obj;
        }
        return null;
    }

    /// <summary>
    /// Accepts these four spellings in any letter case; others such as "OPC-UA" are not recognized.
    /// </summary>
    private static bool IsOpcUaType(string t) =>
        t.Equals("OPC", StringComparison.OrdinalIgnoreCase)
        || t.Equals("OpcUa", StringComparison.OrdinalIgnoreCase)
        || t.Equals("OPCUA", StringComparison.OrdinalIgnoreCase)
        || t.Equals("OPC UA", StringComparison.OrdinalIgnoreCase);
}
