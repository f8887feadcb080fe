/// <summary>
/// Where BuildDelegateLambda finds the lambda's parameters and body. The callers' names stand for
/// the three places: a lambda (Type), the delegate of an assignment (Left) and a method defined in
/// the code (Right). 0 is the lambda, as default(ConversionKind) is passed for lambda arguments.
/// </summary>
internal enum ConversionKind
{
    /// <summary>
    /// Parameters in node.Expression, body in node.Body: "x => x + 1".
    /// </summary>
    Type = 0,
    None = Type,
    Lambda = Type,

    /// <summary>
    /// Parameters and body in node.Body: "f = delegate (int x) { return x; }".
    /// </summary>
    Left = 1,
    AnonymousDelegate = Left,

    /// <summary>
    /// Parameters in the node itself, whose body is built: "int F(int x) { return x; }".
    /// </summary>
    Right = 2,
    Explicit = Right,
}
