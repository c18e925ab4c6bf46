// Stand-in for the field device that TagIOHandler reads through. The device's memory is the
// project folder's device.json ({ "<address>": value, ... }), re-read on each Reload, so a run
// changes its inputs when the file is edited.
using System.Text.Json;

namespace Device
{
    public sealed class DeviceMemory
    {
        private readonly string _path;
        private Dictionary<string, JsonElement> _memory = new(StringComparer.OrdinalIgnoreCase);

        public DeviceMemory(string path) => _path = path;

        /// <summary>Re-reads device.json; a missing or unreadable file leaves no address readable.</summary>
        public void Reload()
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_path));
                var memory = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in doc.RootElement.EnumerateObject())
                    memory[p.Name] = p.Value.Clone();
                _memory = memory;
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
            {
                _memory = new(StringComparer.OrdinalIgnoreCase);
            }
        }

        public bool TryRead(string address, out JsonElement value) => _memory.TryGetValue(address, out value);
    }
}
