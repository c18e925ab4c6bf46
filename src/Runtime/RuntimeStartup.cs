using System.Text.Json.Nodes;
using Runtime.Modules.ApiGateway;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.HistorianClient;
using Runtime.Modules.Messaging;
using Runtime.Modules.MLEngine;
using Runtime.Modules.OPCServer;
using Runtime.Modules.ScanCycle;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;
using Engine = Runtime.Modules.ExecutionEngine.ExecutionEngine;

namespace Runtime;

/// <summary>
/// Starts the engine on a project folder: every module created and registered, the TagManager
/// handed to the modules that take it, each given its config file, all initialized and started in
/// dependency order, and the engine's services registered for the window.
/// </summary>
public static class RuntimeStartup
{
    /// <summary>Returns false when a module failed to initialize or start; the others still run.</summary>
    public static bool Start(string projectPath)
    {
        var engine = Engine.Instance;
        engine.ProjectPath = projectPath;
        var communications = ReadConfig(projectPath, "communications.json");

        var tags = new TagsModule();
        var gateway = new ApiGatewayModule();
        var messaging = new MessagingModule();
        var historian = new HistorianClientModule();
        var opc = new OpcServerModule();
        gateway.SetTagManager(tags.TagManager);
        messaging.SetTagManager(tags.TagManager);
        opc.SetTagManager(tags.TagManager);

        var modules = engine.ModuleManager;
        modules.Register(tags);
        modules.Register(new SchedulerModule());
        modules.Register(new MLEngineModule());
        modules.Register(gateway, communications);
        modules.Register(messaging, communications);
        modules.Register(historian, ReadConfig(projectPath, "historian.json"));
        modules.Register(opc, communications);
        modules.Register(new ScanCycleCoordinator()); // last, so its first scan reaches every subscriber

        Services.Register(engine);
        Services.Register(tags.TagManager);
        Services.Register<IHistorianQuery>(historian);
        return modules.InitializeAndStartAll();
    }

    private static JsonObject? ReadConfig(string projectPath, string file)
    {
        var path = Path.Combine(projectPath, file);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
    }
}
