using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace ML.SDK.Models.Example
{
    /// <summary>
    /// Example model: scales a raw reading, value * gain + offset. An input that is not mapped
    /// counts as 0 for value and offset and as 1 for gain.
    /// </summary>
    public sealed class LinearModel : IModel
    {
        public string Name => "Linear";

        public IReadOnlyList<OutputMapping> OutputMappings { get; } = Array.Empty<OutputMapping>();

        public Task Initialize(IModelContext context, IReadOnlyDictionary<string, object> inputData) => Task.CompletedTask;

        public Task Train() => Task.CompletedTask;

        public Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputData, string? outputName = null)
        {
            float Input(string name, float missing) =>
                inputData.TryGetValue(name, out var v) ? Convert.ToSingle(v, CultureInfo.InvariantCulture) : missing;
            return Task.FromResult<object>(Input("value", 0f) * Input("gain", 1f) + Input("offset", 0f));
        }

        public void Dispose()
        {
        }
    }
}
