/*
 * Wraps ScheduleManager as a runtime module. Initialize loads the project's schedule file and
 * passes in the TagsModule's TagManager, which must already be registered for schedule outputs to
 * reach any tag. Start and Stop only change IsRunning; schedules run only when something calls
 * CheckSchedulesOnce on the ScheduleManager.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.Scheduler
{
    /// <summary>
    /// Loads the project's schedules into its ScheduleManager, which writes to the TagsModule's
    /// tags; the scan cycle calls CheckSchedulesOnce each tick.
    /// </summary>
    public sealed class SchedulerModule : ModuleBase
    {
        public override string ModuleName => "SchedulerModule";

        public override IReadOnlyList<string> Dependencies => new[] { "TagsModule" };

        public ScheduleManager ScheduleManager { get; } = new();

        public override bool Initialize(JsonObject? config = null)
        {
            var engine = ExecutionEngine.ExecutionEngine.Instance;
            var tagsModule = engine.ModuleManager.GetModule("TagsModule") as TagsModule;
            var projectPath = engine.ProjectPath is { Length: > 0 } p ? p : Path.Combine(AppContext.BaseDirectory, "data");
            try
            {
                // The status carries the count Load returns, for example "Loaded 3 schedule(s)"; a
                // missing file gives 0 and still succeeds.
                SetStatus($"Loaded {ScheduleManager.Load(projectPath, tagsModule?.TagManager)} schedule(s)");
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException)
            {
                // Only the listed exception types fail initialization, for example a
                // schedules.json that is not valid JSON; any other exception propagates to the
                // caller.
                SetStatus("schedules.json not loaded");
                RaiseError("SchedulerModule: " + ex.Message);
                return false;
            }
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            SetRunning(true);
            return true;
        }

        public override void Stop() => SetRunning(false);
    }
}
