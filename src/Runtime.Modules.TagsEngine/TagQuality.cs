/*
 * Quality of a tag's value, stored with it and passed to subscribers.
 */
namespace Runtime.Modules.TagsEngine
{
    public enum TagQuality
    {
        Good,
        Bad,
        Uncertain
    }
}
