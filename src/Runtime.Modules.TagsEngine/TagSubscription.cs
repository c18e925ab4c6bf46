/*
 * Handle returned by TagManager.Subscribe; the manager matches its tag name case-insensitively on
 * each delivery, and disposing it removes it from that manager.
 */
namespace Runtime.Modules.TagsEngine
{
    /// <summary>
    /// A subscriber of one tag; disposing it unsubscribes.
    /// </summary>
    public sealed class TagSubscription : IDisposable
    {
        private readonly TagManager _manager;

        internal TagSubscription(TagManager manager, string tagName, Action<string, object?, TagQuality> callback)
        {
            _manager = manager;
            TagName = tagName;
            Callback = callback;
        }

        public string TagName { get; }

        /// <summary>
        /// Invoked by TagManager outside its lock.
        /// </summary>
        internal Action<string, object?, TagQuality> Callback { get; }

        public void Dispose() => _manager.Unsubscribe(this);
    }
}
