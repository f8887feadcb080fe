/// <summary>
/// Plain mutable holder; HasValue tells whether Tag has been set.
/// </summary>
internal class ValueHolder<T0, T1>
{
    internal T0 Value;
    internal bool HasValue;
    internal T1 Tag;
}
