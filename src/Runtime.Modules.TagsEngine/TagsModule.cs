/*
 * Owns the project's TagManager and a TagIOHandler bound to the project's device.json. The
 * constructor builds a handler from the project path as it stands at construction, and Initialize
 * builds it again from the current path before loading EngineTags.json, so the handler is only
 * sure to use the right folder after Initialize. Other modules find this module by the name
 * TagsModule.
 */
using System.Text.Json.Nodes;
using Device;
using Runtime.Modules.ExecutionEngine;

namespace Runtime.Modules.TagsEngine
{
    /// <summary>
    /// Loads the project's EngineTags.json into its TagManager; its TagIOHandler reads the
    /// addressed tags from the project's device.json.
    /// </summary>
    public sealed class TagsModule : ModuleBase
    {
        public override string ModuleName => "TagsModule";

        public TagManager TagManager { get; } = new();

        public TagIOHandler TagIOHandler { get; private set; }

        public TagsModule() => TagIOHandler = new TagIOHandler(TagManager, new DeviceMemory(Path.Combine(GetProjectPath(), "device.json")));

        public override bool Initialize(JsonObject? config = null)
        {
            var projectPath = GetProjectPath();
            TagIOHandler = new TagIOHandler(TagManager, new DeviceMemory(Path.Combine(projectPath, "device.json")));
            var tagsPath = Path.Combine(projectPath, "EngineTags.json");
            try
            {
                // Any exception, including a missing file, fails initialization, and the error
                // names the path that was tried.
                TagManager.LoadFromFile(tagsPath);
            }
            catch (Exception ex)
            {
                SetStatus("EngineTags.json not loaded");
                RaiseError("TagsModule: " + tagsPath + ": " + ex.Message);
                return false;
            }
            SetStatus($"Loaded {TagManager.GetTagNames().Count} tag(s)");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            SetRunning(true);
            return true;
        }

        public override void Stop() => SetRunning(false);

        /// <summary>
        /// An unset or empty ProjectPath falls back to a data folder beside the application.
        /// </summary>
        private static string GetProjectPath() =>
            ExecutionEngine.ExecutionEngine.Instance.ProjectPath is { Length: > 0 } p ? p : Path.Combine(AppContext.BaseDirectory, "data");
    }
}
