/*
 * Checks that the model adapter feeds an array of values to a stub model in input mapping order,
 * and that it returns the model's named results under their mapped tag names.
 */
using ML.SDK.Models;
using Runtime.Modules.Models;
using Xunit;

namespace Runtime.Tests;

public class SdkModelRunnerAdapterTests
{
    private sealed class DifferenceModel : IModel
    {
        public string Name => "Difference";
        public IReadOnlyList<OutputMapping> OutputMappings { get; } = new List<OutputMapping>();
        public Task Initialize(IModelContext context, IReadOnlyDictionary<string, object> inputData) => Task.CompletedTask;
        public Task Train() => Task.CompletedTask;
        public Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputData, string? outputName = null)
        {
            // The casts need each input boxed as a float. Another boxed type throws
            // InvalidCastException, and a missing key throws KeyNotFoundException.
            var a = (float)inputData["a"];
            var b = (float)inputData["b"];
            return Task.FromResult<object>(new Dictionary<string, object> { ["diff"] = a - b, ["sum"] = a + b });
        }
        public void Dispose() { }
    }

    [Fact]
    public void Inputs_follow_mapping_order_and_outputs_map_to_their_tags()
    {
        var adapter = new SdkModelRunnerAdapter("m1", new DifferenceModel(),
            new[]
            {
                new InputMapping { InputName = "a", DataSourceName = "TagA" },
                new InputMapping { InputName = "b", DataSourceName = "TagB" },
                new InputMapping { InputName = "b", DataSourceName = "taga" },
            },
            new[]
            {
                new OutputMapping { OutputName = "diff", DataSourceName = "OutDiff" },
                new OutputMapping { OutputName = "sum", DataSourceName = "OutSum" },
            });

        // The third mapping names input b again under another tag, yet only two tags are expected,
        // in mapping order.
        Assert.Equal(new[] { "TagA", "TagB" }, adapter.InputTagNames);
        // With 5 for TagA and 2 for TagB, the stub gives diff 5 - 2 = 3 and sum 5 + 2 = 7.
        var outputs = adapter.PredictMany(new[] { 5f, 2f });
        Assert.Equal(3f, outputs["OutDiff"]);
        Assert.Equal(7f, outputs["OutSum"]);
        Assert.Equal(3f, adapter.Predict(new[] { 5f, 2f }));
    }
}
