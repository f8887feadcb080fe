namespace Z.Expressions.CodeCompiler.CSharp
{
    /// <summary>
    /// The checked or unchecked state of a scope. A scope that sets neither behaves as C# does:
    /// constants fold checked and run-time arithmetic is unchecked.
    /// </summary>
    internal enum OverflowMode
    {
        None = 0,
        Checked = 1,
        Unchecked = 2,
    }
}
