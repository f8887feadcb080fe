namespace Z.Expressions.CodeCompiler.CSharp
{
    /// <summary>
    /// The type of a number literal that has no suffix. Each value equals its counterpart in
    /// Z.Expressions.DefaultNumberType, which is cast to this one.
    /// </summary>
    public enum DefaultNumberType
    {
        None = 0,
        Int = 1,
        UInt = 2,
        Long = 3,
        ULong = 4,
        Float = 5,
        Double = 6,
        Decimal = 7,
    }
}
