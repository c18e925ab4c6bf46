/*
 * Runs an SDK model on a positional list of float values and returns floats keyed by output tag.
 * The constructor fixes the input order from the input mappings and collects the distinct output
 * tags. PredictMany builds a name-to-value dictionary, calls the model synchronously, and then
 * either converts the whole result or extracts one value per output mapping; a model that throws
 * fails the call. Predict picks the primary tag's value from PredictMany's result. ConvertResultToFloat and TryParseFloat turn
 * whatever object comes back into a float, yielding 0 when nothing can be read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ML.SDK.Models;

namespace Runtime.Modules.Models
{
    /// <summary>
    /// Адаптер, который делает ML.SDK.Models.IModel
    /// совместимым с интерфейсом IMLModelRunner (вход: IReadOnlyList&lt;float&gt; -> выход: float).
    /// </summary>
    public sealed class SdkModelRunnerAdapter : IMLModelRunner, IDisposable
    {
        private readonly IModel _model;
        private readonly string? _savedModelPath;
        /// <summary>
        /// Tags in first-seen mapping order; value i passed to PredictMany belongs to the tag at
        /// index i here.
        /// </summary>
        private readonly List<string> _inputTagNames;
        /// <summary>
        /// Case-insensitive, so a tag that differs only in case from an earlier one counts as a
        /// duplicate in the constructor.
        /// </summary>
        private readonly Dictionary<string, string> _tagToInputName;
        private readonly string? _outputPropertyName;
        private readonly List<OutputMapping> _outputMappings;
        /// <summary>
        /// Distinct non-blank output tags; when this holds at most one entry, PredictMany converts
        /// the whole result instead of extracting per mapping.
        /// </summary>
        private readonly List<string> _outputTagNames;
        private readonly string _primaryOutputTagName;

        public string ModelId { get; }

        public string OutputTagName => _primaryOutputTagName;

        public IReadOnlyList<string> InputTagNames => _inputTagNames;

        public SdkModelRunnerAdapter(
            string id,
            IModel model,
            IEnumerable<InputMapping> inputMappings,
            IEnumerable<OutputMapping> outputMappings,
            string? savedModelPath = null,
            string? outputPropertyName = null)
        {
            ModelId = id;
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _savedModelPath = savedModelPath;
            _outputPropertyName = outputPropertyName;

            _inputTagNames = new List<string>();
            _tagToInputName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _outputMappings = outputMappings?.ToList() ?? new List<OutputMapping>();
            _outputTagNames = _outputMappings
                .Select(m => m.DataSourceName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var im in inputMappings)
            {
                if (string.IsNullOrWhiteSpace(im.DataSourceName) || string.IsNullOrWhiteSpace(im.InputName))
                    continue;
                // The first mapping for a tag wins, and later ones with the same tag, ignoring
                // case, are dropped; mappings with a blank tag or input name were skipped just
                // above.
                if (_tagToInputName.ContainsKey(im.DataSourceName))
                    continue;

                _inputTagNames.Add(im.DataSourceName);
                _tagToInputName[im.DataSourceName] = im.InputName;
            }

            // When no non-blank tag exists, this falls back to the first mapping's raw tag, which
            // may be whitespace. It becomes an empty string when there are no mappings or that tag
            // is null.
            _primaryOutputTagName = _outputTagNames.FirstOrDefault()
                ?? _outputMappings.FirstOrDefault()?.DataSourceName
                ?? string.Empty;
        }

        public float Predict(IReadOnlyList<float> inputValues)
        {
            var outputs = PredictMany(inputValues);
            // An empty primary tag skips the lookup. A missing tag returns the first value, and an
            // empty dictionary gives 0.
            if (_primaryOutputTagName.Length > 0 && outputs.TryGetValue(_primaryOutputTagName, out var v))
                return v;
            return outputs.Values.FirstOrDefault();
        }

        public IReadOnlyDictionary<string, float> PredictMany(IReadOnlyList<float> inputValues)
        {
            if (inputValues is null)
                throw new ArgumentNullException(nameof(inputValues));

            // строим входной словарь для SDK (имя входа -> значение)
            var inputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Only the overlap is used: with 3 tags and 5 values the last 2 values are ignored,
            // and with 3 tags and 2 values the third input is simply absent.
            var min = Math.Min(inputValues.Count, _inputTagNames.Count);
            for (var i = 0; i < min; i++)
            {
                var tag = _inputTagNames[i];
                if (_tagToInputName.TryGetValue(tag, out var inputName) && !string.IsNullOrWhiteSpace(inputName))
                {
                    inputs[inputName] = inputValues[i];
                }
            }

            object result;
            try
            {
                // Blocks on the asynchronous call; an exception from the model reaches the caller,
                // naming the model.
                result = _model.PredictAsync(inputs, _savedModelPath).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Model '{ModelId}' prediction failed: {ex.Message}", ex);
            }

            // если нет маппингов или выход один - используем простую конвертацию
            if (_outputMappings.Count == 0 || _outputTagNames.Count <= 1)
            {
                // Example: two mappings with outputs "a" and "b" but the same tag "T1" give one
                // distinct tag, so the whole result is converted and stored under "T1".
                var simpleValue = ConvertResultToFloat(result);
                // A whitespace-only primary tag passes this check and becomes the key.
                if (string.IsNullOrEmpty(_primaryOutputTagName))
                    return new Dictionary<string, float>();

                return new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                {
                    [_primaryOutputTagName] = simpleValue
                };
            }

            // извлекаем значения по маппингам
            var mapped = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Each mapping is extracted independently; if several share a tag, ignoring case, the
            // last one's value is kept.
            foreach (var m in _outputMappings)
            {
                if (string.IsNullOrWhiteSpace(m.OutputName) || string.IsNullOrWhiteSpace(m.DataSourceName))
                    continue;

                mapped[m.DataSourceName] = ExtractOutputValue(result, m.OutputName);
            }

            return mapped;
        }

        private float ConvertResultToFloat(object result)
        {
            if (result is null)
                return 0f;

            // если задано имя свойства для извлечения - пробуем его
            if (!string.IsNullOrWhiteSpace(_outputPropertyName))
            {
                // Looks up a public instance property matched by exact case; if the result has no
                // such property, the result itself is converted.
                var property = result.GetType().GetProperty(_outputPropertyName);
                if (property != null)
                {
                    result = property.GetValue(result);
                }
            }

            if (result is null)
                return 0f;

            // Known numeric types are cast directly; long and decimal values may lose precision as
            // float.
            switch (result)
            {
                case float f:
                    return f;
                case double d:
                    return (float)d;
                case int i:
                    return i;
                case long l:
                    return l;
                case decimal m:
                    return (float)m;
                default:
                    // Any other type goes through text parsing, and unparseable text gives 0.
                    return TryParseFloat(result, out var parsed) ? parsed : 0f;
            }
        }

        private float ExtractOutputValue(object result, string outputName)
        {
            if (result is null)
                return 0f;

            // если результат уже словарь - ищем по имени
            if (result is IDictionary dict)
            {
                // Keys are compared as strings ignoring case, and the first match is used;
                // non-string keys never match.
                foreach (var key in dict.Keys)
                {
                    if (key is string keyStr && string.Equals(keyStr, outputName, StringComparison.OrdinalIgnoreCase))
                    {
                        return ConvertResultToFloat(dict[key]);
                    }
                }
            }

            // пробуем через reflection найти свойство с таким именем
            var property = result.GetType().GetProperty(outputName);
            // A dictionary without a matching key also reaches this lookup, against the
            // dictionary's own type. Example: a double result has no property "a" or "b", so both
            // mappings fall through to the last line and get the same value.
            if (property != null)
            {
                return ConvertResultToFloat(property.GetValue(result));
            }

            // fallback: пробуем конвертировать весь результат
            return ConvertResultToFloat(result);
        }

        private static bool TryParseFloat(object value, out float result)
        {
            // Formatting with the invariant culture matches the invariant parse, so a value like
            // 2.5 keeps its decimal point regardless of the thread's culture.
            if (value is IFormattable formattable)
            {
                return float.TryParse(
                    formattable.ToString(null, CultureInfo.InvariantCulture),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out result);
            }

            // Non-formattable values such as strings use their ToString text, so "2.5" parses, but
            // a bool's "True" fails and gives 0.
            return float.TryParse(
                value.ToString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        public void Dispose()
        {
            // The adapter owns the model passed to the constructor and disposes it here.
            _model.Dispose();
        }
    }
}
