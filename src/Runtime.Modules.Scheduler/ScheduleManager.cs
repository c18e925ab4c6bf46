using System.Text.Json;
using System.Text.Json.Nodes;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.Scheduler
{
    /// <summary>
    /// The schedules of schedules.json (or json/schedules.json). A schedule is due when its
    /// interval has passed since it last ran, or when it never ran; running it writes its
    /// `output` events to the tags. The Default schedule (targetType System/None) only sets the
    /// scan interval, so it is not run here.
    /// </summary>
    public sealed class ScheduleManager
    {
        private readonly List<Schedule> _schedules = new();
        private TagManager? _tagManager;

        private sealed class Schedule
        {
            public required double IntervalMs { get; init; }
            public required List<(string TagName, JsonElement Value)> Outputs { get; init; }
            public DateTime? LastRun { get; set; }
        }

        /// <summary>Loads the project's schedules, replacing those held; returns their count.</summary>
        public int Load(string projectPath, TagManager? tagManager)
        {
            _tagManager = tagManager;
            _schedules.Clear();
            var path = Path.Combine(projectPath, "schedules.json");
            if (!File.Exists(path)) path = Path.Combine(projectPath, "json", "schedules.json");
            if (!File.Exists(path)) return 0;

            if (JsonNode.Parse(File.ReadAllText(path))?["schedules"] is not JsonArray list) return 0;
            foreach (var node in list)
            {
                if (node is not JsonObject o || IsDefault(o)) continue;
                double ms = o["intervalMilliseconds"]?.GetValue<double>() ?? 0;
                if (ms <= 0) ms = (o["intervalSeconds"]?.GetValue<double>() ?? 0) * 1000;
                var outputs = new List<(string, JsonElement)>();
                foreach (var e in o["events"] as JsonArray ?? new JsonArray())
                {
                    if (string.Equals(e?["type"]?.GetValue<string>(), "output", StringComparison.OrdinalIgnoreCase)
                        && e?["tagName"]?.GetValue<string>() is { Length: > 0 } tagName)
                        outputs.Add((tagName, e["value"].Deserialize<JsonElement>()));
                }
                _schedules.Add(new Schedule { IntervalMs = ms, Outputs = outputs });
            }
            return _schedules.Count;
        }

        public void CheckSchedulesOnce(DateTime now)
        {
            foreach (var schedule in _schedules)
            {
                if (schedule.LastRun is { } last && (now - last).TotalMilliseconds < schedule.IntervalMs) continue;
                schedule.LastRun = now;
                foreach (var (tagName, value) in schedule.Outputs)
                    _tagManager?.SetExternalTagValue(tagName, value);
            }
        }

        private static bool IsDefault(JsonObject o)
        {
            var targetType = o["targetType"]?.GetValue<string>() ?? "";
            return string.Equals(o["name"]?.GetValue<string>(), "Default", StringComparison.OrdinalIgnoreCase)
                && (targetType.Length == 0 || targetType.Equals("System", StringComparison.OrdinalIgnoreCase)
                    || targetType.Equals("None", StringComparison.OrdinalIgnoreCase));
        }
    }
}
