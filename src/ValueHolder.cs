/// <summary>
/// Plain mutable holder; HasValue tells whether Tag has been set.
/// </summary>
internal class ValueHolder<TValue, TTag>
{
    internal TValue Value;
    internal bool HasValue;
    internal TTag Tag;
}
