namespace Runtime.Modules.TagsEngine
{
    /// <summary>
    /// One tag of EngineTags.json. Its value and quality change only through the TagManager.
    /// </summary>
    public sealed class Tag
    {
        private object? _value;
        private TagQuality _quality;

        internal Tag(string name, string dataType, string? address, object? value, TagQuality quality)
        {
            Name = name;
            DataType = dataType;
            Address = address;
            _value = value;
            _quality = quality;
        }

        public string Name { get; }

        public string DataType { get; }

        public string? Address { get; }

        public object? GetValue() => _value;

        public TagQuality GetQuality() => _quality;

        /// <summary>Returns true when the value or the quality changed.</summary>
        internal bool Set(object? value, TagQuality quality)
        {
            if (Equals(_value, value) && _quality == quality) return false;
            _value = value;
            _quality = quality;
            return true;
        }
    }
}
