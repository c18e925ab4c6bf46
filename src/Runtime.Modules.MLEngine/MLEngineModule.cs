/*
 * Loads model plug-ins listed in models.json at Initialize. Each time RunTimeSeriesModelsIfDue is
 * called, every due model gets the current values of its input tags, and its results are written
 * back through the TagsModule's TagManager. Initialize looks that module up on the shared engine,
 * so it relies on the TagsModule being registered and ordered first, which the Dependencies entry
 * asks ModuleManager to do. Stop disposes the adapters and empties the list, so models run again
 * only after another Initialize.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ML.SDK.Models;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.Models;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.MLEngine
{
    /// <summary>
    /// Loads the IModel plug-ins named in the project's models.json and runs each one, when its
    /// interval has passed, on the current values of its input tags, writing its outputs to tags.
    /// </summary>
    public sealed class MLEngineModule : ModuleBase
    {
        public override string ModuleName => "MLEngine";

        public override IReadOnlyList<string> Dependencies => new[] { "TagsModule" };

        private readonly List<LoadedModel> _models = new();
        private TagManager? _tagManager;

        private sealed class ModelContext : IModelContext
        {
        }

        private sealed class LoadedModel(SdkModelRunnerAdapter adapter, double intervalMs)
        {
            public SdkModelRunnerAdapter Adapter { get; } = adapter;
            public double IntervalMs { get; } = intervalMs;
            public DateTime? LastRun { get; set; }
        }

        private sealed class ModelConfig
        {
            public string Id { get; set; } = "";
            public string AssemblyPath { get; set; } = "";
            public string TypeName { get; set; } = "";
            public double IntervalMs { get; set; }
            public List<InputMapping> Inputs { get; set; } = new();
            public List<OutputMapping> Outputs { get; set; } = new();
            public string? SavedModelPath { get; set; }
            public string? OutputPropertyName { get; set; }
        }

        private sealed class ModelsFile
        {
            public List<ModelConfig> Models { get; set; } = new();
        }

        public override bool Initialize(JsonObject? config = null)
        {
            var engine = ExecutionEngine.ExecutionEngine.Instance;
            // Null when no TagsModule is registered; every later use goes through ?., so inputs
            // then read as 0 and outputs are dropped.
            _tagManager = (engine.ModuleManager.GetModule("TagsModule") as TagsModule)?.TagManager;
            // An unset or empty ProjectPath falls back to a data folder beside the application.
            var projectPath = engine.ProjectPath is { Length: > 0 } p ? p : Path.Combine(AppContext.BaseDirectory, "data");
            var path = Path.Combine(projectPath, "models.json");
            // Drops the models from an earlier Initialize before loading, so calling it twice does
            // not leave each model in the list twice.
            DisposeModels();
            if (File.Exists(path))
            {
                ModelsFile? file;
                try
                {
                    // Property names match case-insensitively, so "assemblyPath" and
                    // "AssemblyPath" both fill AssemblyPath; a file holding JSON null gives no
                    // models.
                    file = JsonSerializer.Deserialize<ModelsFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    // Only read and parse errors are caught here, and they fail the whole module.
                    SetStatus("models.json not loaded");
                    RaiseError("MLEngine: " + ex.Message);
                    return false;
                }
                foreach (var m in file?.Models ?? new())
                {
                    try
                    {
                        // A relative AssemblyPath is resolved against the project folder, for
                        // example lib/Models.dll under /proj becomes /proj/lib/Models.dll; an
                        // absolute path is used as it is.
                        var assembly = Assembly.LoadFrom(Path.GetFullPath(m.AssemblyPath, projectPath));
                        // With throwOnError, an unknown type name throws here and is reported by
                        // the catch below instead of becoming null.
                        var model = (IModel)Activator.CreateInstance(assembly.GetType(m.TypeName, throwOnError: true)!)!;
                        // The model's Initialize is awaited synchronously with an empty input
                        // dictionary.
                        model.Initialize(new ModelContext(), new Dictionary<string, object>()).GetAwaiter().GetResult();
                        _models.Add(new LoadedModel(new SdkModelRunnerAdapter(m.Id, model, m.Inputs, m.Outputs, m.SavedModelPath, m.OutputPropertyName), m.IntervalMs));
                    }
                    catch (Exception ex)
                    {
                        // A model that fails to load is reported and skipped; the module still
                        // returns true with the models that did load.
                        RaiseError($"MLEngine: model '{m.Id}' not loaded: {ex.Message}");
                    }
                }
            }
            SetStatus($"Loaded {_models.Count} model(s)");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            SetRunning(true);
            return true;
        }

        public override void Stop()
        {
            DisposeModels();
            SetRunning(false);
        }

        /// <summary>
        /// Runs each model whose interval has passed (or that never ran): the input tags' values,
        /// as floats in InputTagNames order, go to PredictMany and each output to its tag. A model
        /// that fails is reported and the others still run.
        /// </summary>
        public void RunTimeSeriesModelsIfDue(DateTime utcNow)
        {
            foreach (var m in _models)
            {
                // With IntervalMs 1000 and LastRun 10:00:00.000, a call at 10:00:00.600 skips (600
                // < 1000) and a call at 10:00:01.000 runs; an IntervalMs of 0 or less runs the
                // model on every call.
                if (m.LastRun is { } last && (utcNow - last).TotalMilliseconds < m.IntervalMs) continue;
                // LastRun is set before predicting, so a model that throws waits a full interval
                // before it is tried again.
                m.LastRun = utcNow;
                // Tags that are missing and values that do not convert become 0f, so the list has
                // one entry per input tag name, in order.
                var inputs = m.Adapter.InputTagNames.Select(n => ToFloat(_tagManager?.GetTag(n)?.GetValue())).ToList();
                try
                {
                    foreach (var (tagName, value) in m.Adapter.PredictMany(inputs))
                        _tagManager?.SetExternalTagValue(tagName, value);
                }
                catch (Exception ex)
                {
                    RaiseError("MLEngine: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the invariant culture, so the string "1.5" gives 1.5 whatever the machine's locale;
        /// null gives 0f, and a value that fails to convert also gives 0f instead of throwing.
        /// </summary>
        private static float ToFloat(object? value)
        {
            try
            {
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return 0f;
            }
        }

        private void DisposeModels()
        {
            foreach (var m in _models) m.Adapter.Dispose();
            _models.Clear();
        }
    }
}
