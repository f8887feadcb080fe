namespace Z.Expressions
{
    /// <summary>
    /// How a compiled delegate receives its parameters (see ExpressionCompiler.GetParameterExpressions).
    /// The name goes into the cache key.
    /// </summary>
    internal enum EvalCompilerParameterKind
    {
        None,

        /// <summary>
        /// An IDictionary whose values are read by name.
        /// </summary>
        Dictionary,

        /// <summary>
        /// An IDictionary read and written by name, so that an assignment in the code reaches it.
        /// </summary>
        DictionarySmart,

        /// <summary>
        /// An IEnumerable whose values are read by position: {0}, {1}, ...
        /// </summary>
        Enumerable,

        SingleDictionary,

        /// <summary>
        /// The delegate's own typed parameters.
        /// </summary>
        Typed,

        /// <summary>
        /// Object parameters typed by the given types: {0}, {1}, ...
        /// </summary>
        Untyped,

        Linq,
    }
}
