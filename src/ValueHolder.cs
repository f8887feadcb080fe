/// <summary>
/// Plain mutable holder; HasValue separates an unset Value from one set to default.
/// </summary>
internal class ValueHolder<T0, T1>
{
    internal T0 Value;
    internal bool HasValue;
    internal T1 Tag;
}
