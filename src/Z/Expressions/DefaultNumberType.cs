namespace Z.Expressions
{
    /// <summary>
    /// The type of a number literal that has no suffix (EvalContext.DefaultNumberType). None keeps
    /// the C# rules.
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
