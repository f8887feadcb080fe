/// <summary>
/// Pairs a read-only source, also exposed as Input, with a mutable result, a resolved flag and an
/// extra value.
/// </summary>
internal class ResultBox<T0, T1>
{
    internal readonly T1 Source;
    internal T0 Result;
    internal bool isResolved;
    internal T1 Extra;

    internal ResultBox(T1 source)
    {
        Source = source;
    }

    internal T1 Input
    {
        get { return Source; }
    }
}
