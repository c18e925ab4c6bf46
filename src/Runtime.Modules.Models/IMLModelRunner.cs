/*
 * Runs a model on input values ordered like InputTagNames, returning either one float for
 * OutputTagName or floats keyed by output tag.
 */
using System.Collections.Generic;

namespace Runtime.Modules.Models;

public interface IMLModelRunner
{
    string ModelId { get; }

    // Тег основного (первого) выхода
    string OutputTagName { get; }

    IReadOnlyList<string> InputTagNames { get; }

    float Predict(IReadOnlyList<float> inputValues);

    /// <summary>
    /// Predicts and returns outputs mapped by output tag names (DataSourceName).
    /// </summary>
    IReadOnlyDictionary<string, float> PredictMany(IReadOnlyList<float> inputValues);
}
