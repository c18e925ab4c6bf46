using Device;

namespace Runtime.Modules.TagsEngine
{
    /// <summary>
    /// Reads every addressed tag from the device: Good with the device's value, Bad (value kept)
    /// when the address cannot be read.
    /// </summary>
    public sealed class TagIOHandler
    {
        private readonly TagManager _tagManager;
        private readonly DeviceMemory _device;

        public TagIOHandler(TagManager tagManager, DeviceMemory device)
        {
            _tagManager = tagManager;
            _device = device;
        }

        public void ReadAllTags()
        {
            _device.Reload();
            foreach (var name in _tagManager.GetTagNames())
            {
                var tag = _tagManager.GetTag(name);
                if (tag == null || string.IsNullOrWhiteSpace(tag.Address)) continue;
                if (!_device.TryRead(tag.Address, out var value)
                    || !_tagManager.SetExternalTagValue(name, value, TagQuality.Good))
                    _tagManager.SetExternalTagValue(name, tag.GetValue(), TagQuality.Bad);
            }
        }
    }
}
