/// <summary>
/// Holds three independent nullable booleans, each null until assigned.
/// </summary>
internal class NullableFlagHolder
{
    internal bool? FirstFlag { get; set; }

    internal bool? SecondFlag { get; set; }

    internal bool? ThirdFlag { get; set; }
}
