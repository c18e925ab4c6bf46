/*
 * Keeps the project's tags in a case-insensitive dictionary plus a list in file order, all guarded
 * by one lock, and converts every incoming value to the tag's data type. Writers call
 * SetExternalTagValue; a change of value or quality reaches the tag's subscribers at once, or,
 * between BeginScanTick and EndScanTick, once per changed tag at the end of the tick. Callbacks
 * run outside the lock.
 */
using System.Globalization;
using System.Text.Json;

namespace Runtime.Modules.TagsEngine
{
    /// <summary>
    /// The tags of a project (EngineTags.json), their values and their subscribers. Changes made
    /// between BeginScanTick and EndScanTick reach the subscribers at EndScanTick; changes made
    /// outside a tick reach them at once.
    /// </summary>
    public sealed class TagManager
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, Tag> _tags = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps tag names in file order for GetTagNames, which the dictionary does not guarantee.
        /// </summary>
        private readonly List<string> _names = new();
        private readonly List<TagSubscription> _subscriptions = new();
        /// <summary>
        /// Names of tags changed during the current tick, each listed once, in the order of their
        /// first change.
        /// </summary>
        private readonly List<string> _pending = new();
        private bool _inTick;

        /// <summary>
        /// Loads a JSON array of { "name", "dataType", "address", "value"? }, replacing the tags held.
        /// </summary>
        public void LoadFromFile(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            lock (_lock)
            {
                _tags.Clear();
                _names.Clear();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    string? name = el.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // Entries without a name are skipped, and a later entry with the same name in
                    // any letter case is ignored, so the first one wins.
                    if (string.IsNullOrWhiteSpace(name) || _tags.ContainsKey(name)) continue;
                    string dataType = el.TryGetProperty("dataType", out var dt) ? dt.GetString() ?? "" : "";
                    string? address = el.TryGetProperty("address", out var a) ? a.GetString() : null;
                    // The value is probed first; if it is missing or does not convert, the tag
                    // starts at the type's default with quality Uncertain, for example {
                    // "dataType": "Int16", "value": "abc" } gives 0 and Uncertain.
                    bool hasValue = el.TryGetProperty("value", out var v) && TryConvert(v, dataType, out _);
                    TryConvert(hasValue ? v : null, dataType, out var value);
                    _tags[name] = new Tag(name, dataType, address, value, hasValue ? TagQuality.Good : TagQuality.Uncertain);
                    _names.Add(name);
                }
            }
        }

        public IReadOnlyList<string> GetTagNames()
        {
            lock (_lock) return _names.ToArray();
        }

        public Tag? GetTag(string name)
        {
            lock (_lock) return _tags.TryGetValue(name, out var tag) ? tag : null;
        }

        public bool HasTag(string name)
        {
            lock (_lock) return _tags.ContainsKey(name);
        }

        /// <summary>
        /// Writes a value converted to the tag's data type. False for an unknown tag or a value
        /// that does not convert.
        /// </summary>
        public bool SetExternalTagValue(string name, object? value, TagQuality quality = TagQuality.Good)
        {
            Tag? tag;
            lock (_lock)
            {
                // An unknown tag or a failed conversion leaves the tag untouched and returns
                // false; TagIOHandler uses that false to mark the tag Bad.
                if (!_tags.TryGetValue(name, out tag) || !TryConvert(value, tag.DataType, out var converted))
                    return false;
                // Writing the same value and quality again returns true but notifies nobody.
                if (!tag.Set(converted, quality)) return true;
                if (_inTick)
                {
                    // Inside a tick the name is queued only once, so several changes in one tick
                    // give one delivery carrying the value at EndScanTick.
                    if (!_pending.Contains(tag.Name)) _pending.Add(tag.Name);
                    return true;
                }
            }
            // Delivered after the lock is released.
            Deliver(tag);
            return true;
        }

        public TagSubscription Subscribe(string name, Action<string, object?, TagQuality> callback)
        {
            // The name is not checked against the tags; a subscription to a name with no tag never
            // fires unless such a tag is loaded later.
            var sub = new TagSubscription(this, name, callback);
            lock (_lock) _subscriptions.Add(sub);
            return sub;
        }

        public void Unsubscribe(TagSubscription subscription)
        {
            lock (_lock) _subscriptions.Remove(subscription);
        }

        /// <summary>
        /// tickId is not used; ticks do not nest, so a second BeginScanTick before EndScanTick
        /// simply keeps queuing.
        /// </summary>
        public void BeginScanTick(long tickId)
        {
            lock (_lock) _inTick = true;
        }

        public void EndScanTick()
        {
            List<Tag> changed;
            lock (_lock)
            {
                _inTick = false;
                // Subscribers see each tag's value at delivery time, not the value at each change.
                changed = _pending.Select(n => _tags[n]).ToList();
                _pending.Clear();
            }
            foreach (var tag in changed) Deliver(tag);
        }

        private void Deliver(Tag tag)
        {
            TagSubscription[] subs;
            lock (_lock)
                subs = _subscriptions.Where(s => string.Equals(s.TagName, tag.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var sub in subs)
                sub.Callback(tag.Name, tag.GetValue(), tag.GetQuality());
        }

        /// <summary>
        /// Converts to the data type's CLR type (Bit/Bool/Boolean, Float32/Float, Float64/Double,
        /// Int16, Int32, UInt16, UInt32, String); null gives the type's default; any other data
        /// type keeps the value as it is.
        /// </summary>
        private static bool TryConvert(object? value, string dataType, out object? result)
        {
            // JSON numbers are read as double first, so 3 becomes 3.0 before conversion; arrays
            // and objects become their raw text.
            if (value is JsonElement el)
                value = el.ValueKind switch
                {
                    JsonValueKind.String => el.GetString(),
                    JsonValueKind.Number => el.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => el.GetRawText()
                };
            // Data type names match case-insensitively, so "FLOAT32" and "float32" both map to
            // float.
            Type? type = dataType.ToLowerInvariant() switch
            {
                "bit" or "bool" or "boolean" => typeof(bool),
                "float32" or "float" => typeof(float),
                "float64" or "double" => typeof(double),
                "int16" => typeof(short),
                "int32" => typeof(int),
                "uint16" => typeof(ushort),
                "uint32" => typeof(uint),
                "string" => typeof(string),
                _ => null
            };
            result = value;
            // An unrecognized data type accepts any value unchanged, so a write to such a tag
            // never fails conversion.
            if (type == null) return true;
            try
            {
                // Numbers become bool by comparison with zero (2.5 gives true, 0 gives false),
                // while strings go through ChangeType, so "true" converts but "1" fails; for
                // Int16, 3.7 rounds to 4 and 70000 overflows, which fails the write.
                if (value == null)
                    result = type == typeof(string) ? "" : Activator.CreateInstance(type);
                else if (type == typeof(bool) && value is not bool && value is not string)
                    result = Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                else
                    result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }
    }
}
