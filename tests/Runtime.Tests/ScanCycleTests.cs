/*
 * Tests the scan cycle together with the scheduler and the ML engine. NewProject writes tags, a
 * device file that gives AI0 the value 10, a schedules file and three models: one whose assembly
 * is missing, MissingFileModel whose predictions throw, and the example LinearModel mapping
 * Offset, Raw and Gain into Scaled. The tests check that each tick reads the device and runs due
 * schedules and models, that the Default schedule sets a clamped scan interval, and when schedules
 * and models count as due.
 */
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.MLEngine;
using Runtime.Modules.ScanCycle;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests;

[Collection("Engine")]
public class ScanCycleTests
{
    /// <summary>
    /// The expected outputs in these tests, 21 for Raw 10 and 41 for Raw 20, equal Raw × Gain +
    /// Offset with Gain 2 and Offset 1.
    /// </summary>
    private const string Tags = """
        [ { "name": "Raw", "dataType": "Float32", "address": "AI0" },
          { "name": "Gain", "dataType": "Float32", "value": 2 },
          { "name": "Offset", "dataType": "Float32", "value": 1 },
          { "name": "Setpoint", "dataType": "Int32" },
          { "name": "Mode", "dataType": "Int32" },
          { "name": "Scaled", "dataType": "Float32" } ]
        """;

    /// <summary>A model whose saved model file is missing, so every prediction throws.</summary>
    public sealed class MissingFileModel : ML.SDK.Models.IModel
    {
        public string Name => "MissingFile";
        public IReadOnlyList<ML.SDK.Models.OutputMapping> OutputMappings { get; } = [];
        public Task Initialize(ML.SDK.Models.IModelContext context, IReadOnlyDictionary<string, object> inputData) => Task.CompletedTask;
        public Task Train() => Task.CompletedTask;
        /// <summary>
        /// ReadAllTextAsync throws for a null outputName and for a name with no file behind it.
        /// </summary>
        public async Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputData, string? outputName = null) =>
            await File.ReadAllTextAsync(outputName!);
        public void Dispose() { }
    }

    // A model that cannot load, one whose predictions fail, then the example with its inputs
    // listed out of the tags' order.
    private static TestProject NewProject(string schedules, int modelIntervalMs)
    {
        var project = new TestProject(Tags);
        // AI0 is Raw's address, so each device read sets Raw to 10.
        project.Write("device.json", """{ "AI0": 10 }""");
        project.Write("schedules.json", schedules);
        Directory.CreateDirectory(Path.Combine(project.Path, "models"));
        // The example model assembly is copied from the test output into the project's models
        // folder, matching its relative assemblyPath.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ML.SDK.Models.Example.dll"), Path.Combine(project.Path, "models", "ML.SDK.Models.Example.dll"));
        // The failing model loads from this test assembly by its location and full type name. The
        // linear model's intervalMs comes from the caller, and 0 is passed where it should run on
        // every tick.
        project.Write("models.json", $$"""
            { "models": [
              { "id": "broken", "assemblyPath": "models/Missing.dll", "typeName": "X.Y" },
              { "id": "failing", "assemblyPath": "{{typeof(MissingFileModel).Assembly.Location}}",
                "typeName": "{{typeof(MissingFileModel).FullName}}", "savedModelPath": "models/missing.model",
                "outputs": [ { "outputName": "mode", "dataSourceName": "Mode" } ] },
              { "id": "linear", "assemblyPath": "models/ML.SDK.Models.Example.dll", "typeName": "ML.SDK.Models.Example.LinearModel",
                "intervalMs": {{modelIntervalMs}},
                "inputs": [ { "inputName": "offset", "dataSourceName": "Offset" }, { "inputName": "value", "dataSourceName": "Raw" },
                            { "inputName": "gain", "dataSourceName": "Gain" } ],
                "outputs": [ { "outputName": "scaled", "dataSourceName": "Scaled" } ] } ] }
            """);
        return project;
    }

    /// <summary>
    /// Polls up to 300 times at 10 ms, about 3 s, then returns the last value so the caller's
    /// Assert.Equal reports what was actually there.
    /// </summary>
    private static object? WaitFor(TagManager tm, string tag, object expected)
    {
        for (int i = 0; i < 300 && !Equals(tm.GetTag(tag)!.GetValue(), expected); i++) Thread.Sleep(10);
        return tm.GetTag(tag)!.GetValue();
    }

    [Fact]
    public void EachTickReadsTheDeviceAndRunsDueSchedulesAndModels()
    {
        // Default is a System schedule of 20 ms, which becomes the scan interval. Shift runs
        // hourly and sets Setpoint to 42 on its first run.
        using var project = NewProject("""
            { "schedules": [
              { "name": "Default", "targetType": "System", "intervalMilliseconds": 20 },
              { "name": "Shift", "targetType": "Tags", "intervalSeconds": 3600,
                "events": [ { "type": "output", "tagName": "Setpoint", "value": 42 } ] } ] }
            """, 0);
        var modules = ExecutionEngine.Instance.ModuleManager;
        var tags = new TagsModule();
        var scan = new ScanCycleCoordinator();
        // The four modules share the engine's ModuleManager, and InitializeAndStartAll starts them
        // all together.
        modules.Register(scan);
        modules.Register(tags);
        modules.Register(new SchedulerModule());
        modules.Register(new MLEngineModule());
        Assert.True(modules.InitializeAndStartAll());
        Assert.Equal("Initialized (scanIntervalMs=20)", scan.Status);

        var tm = tags.TagManager;
        // Scaled reaching 21 shows that ticks read Raw 10 from the device and ran the model on it.
        Assert.Equal(21f, WaitFor(tm, "Scaled", 21f));
        Assert.Equal(10f, tm.GetTag("Raw")!.GetValue());
        Assert.Equal(42, tm.GetTag("Setpoint")!.GetValue());

        // Rewriting device.json changes the next read without a restart, and Scaled follows to 41.
        project.Write("device.json", """{ "AI0": 20 }""");
        Assert.Equal(41f, WaitFor(tm, "Scaled", 41f));
        Assert.Equal(20f, tm.GetTag("Raw")!.GetValue());
        modules.StopAll();
        Assert.False(scan.IsRunning);
    }

    /// <summary>
    /// The cases show the rules: intervalMilliseconds takes precedence over intervalSeconds,
    /// seconds are multiplied by 1000, the result is clamped to 10–60000 ms, and a Default with
    /// targetType Tags yields 100 instead of its own interval.
    /// </summary>
    [Theory]
    [InlineData("\"intervalMilliseconds\": 250, \"intervalSeconds\": 9", 250)]
    [InlineData("\"intervalSeconds\": 2", 2000)]
    [InlineData("\"intervalMilliseconds\": 5", 10)]
    [InlineData("\"intervalSeconds\": 120", 60000)]
    [InlineData("\"targetType\": \"Tags\", \"intervalMilliseconds\": 250", 100)]
    public void DefaultScheduleSetsTheClampedScanInterval(string fields, int expectedMs)
    {
        using var project = new TestProject(Tags);
        project.Write("schedules.json", $$"""{ "schedules": [ { "name": "Default", {{fields}} } ] }""");
        var scan = new ScanCycleCoordinator();
        // Initialize is called without the ModuleManager; it needs only schedules.json from the
        // project.
        Assert.True(scan.Initialize());
        Assert.Equal($"Initialized (scanIntervalMs={expectedMs})", scan.Status);
    }

    [Fact]
    public void ScheduleRunsWhenItsIntervalHasPassedAndTheDefaultWritesNothing()
    {
        using var project = new TestProject(Tags);
        Directory.CreateDirectory(Path.Combine(project.Path, "json"));
        // schedules.json is written under a json subfolder here, and the scheduler still finds it.
        project.Write("json/schedules.json", """
            { "schedules": [
              { "name": "Default", "targetType": "None", "intervalMilliseconds": 1,
                "events": [ { "type": "output", "tagName": "Mode", "value": 7 } ] },
              { "name": "Fast", "intervalMilliseconds": 1000, "intervalSeconds": 60,
                "events": [ { "type": "output", "tagName": "Setpoint", "value": "42" } ] } ] }
            """);
        var tags = new TagsModule();
        var scheduler = new SchedulerModule();
        ExecutionEngine.Instance.ModuleManager.Register(scheduler);
        ExecutionEngine.Instance.ModuleManager.Register(tags);
        Assert.True(ExecutionEngine.Instance.ModuleManager.InitializeAndStartAll());

        var tm = tags.TagManager;
        // Times are passed in explicitly, so whether a schedule is due depends only on offsets
        // from t0.
        var t0 = DateTime.Now;
        // The first check runs Fast at once, and its string value "42" is converted to the Int32
        // 42.
        scheduler.ScheduleManager.CheckSchedulesOnce(t0);
        Assert.Equal(42, tm.GetTag("Setpoint")!.GetValue());
        tm.SetExternalTagValue("Setpoint", 0);
        // At 999 ms Fast is not yet due. At exactly 1000 ms it runs, so the 1000 ms interval
        // applies rather than the 60 s one, and an elapsed time equal to the interval counts as
        // due.
        scheduler.ScheduleManager.CheckSchedulesOnce(t0.AddMilliseconds(999));
        Assert.Equal(0, tm.GetTag("Setpoint")!.GetValue());
        scheduler.ScheduleManager.CheckSchedulesOnce(t0.AddMilliseconds(1000));
        Assert.Equal(42, tm.GetTag("Setpoint")!.GetValue());
        // Mode is still 0: the Default schedule's output event was not applied in any of the
        // checks.
        Assert.Equal(0, tm.GetTag("Mode")!.GetValue());
    }

    [Fact]
    public void ModelRunsWhenDueOnItsInputsInMappingOrderAndABrokenModelIsReported()
    {
        // No schedules, and the linear model is due every 1000 ms.
        using var project = NewProject("""{ "schedules": [] }""", 1000);
        var tags = new TagsModule();
        var ml = new MLEngineModule();
        ExecutionEngine.Instance.ModuleManager.Register(ml);
        ExecutionEngine.Instance.ModuleManager.Register(tags);
        Assert.True(ExecutionEngine.Instance.ModuleManager.InitializeAndStartAll());
        // The model with the missing assembly is named in LastError, yet InitializeAndStartAll
        // still succeeds.
        Assert.Contains("'broken'", ml.LastError);

        var tm = tags.TagManager;
        var t0 = DateTime.UtcNow;
        tm.SetExternalTagValue("Raw", 10);
        // The first call runs every due model. Linear receives its inputs by name despite their
        // listing order and yields 21. The failing model's exception lands in LastError without
        // keeping linear from running.
        ml.RunTimeSeriesModelsIfDue(t0);
        Assert.Equal(21f, tm.GetTag("Scaled")!.GetValue());
        Assert.Contains("'failing'", ml.LastError);
        tm.SetExternalTagValue("Raw", 20);
        // At 999 ms nothing is due, so Raw 20 is not used yet. At 1000 ms the model runs again and
        // yields 41.
        ml.RunTimeSeriesModelsIfDue(t0.AddMilliseconds(999));
        Assert.Equal(21f, tm.GetTag("Scaled")!.GetValue());
        ml.RunTimeSeriesModelsIfDue(t0.AddMilliseconds(1000));
        Assert.Equal(41f, tm.GetTag("Scaled")!.GetValue());
    }
}
