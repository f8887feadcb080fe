namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>
    /// The kind of an overload candidate. The lower value wins when two candidates are otherwise
    /// equal, so instance methods come before extensions and non-generic before generic ones.
    /// </summary>
    internal enum ApplicableMemberKind
    {
        Normal = 0,
        Generic = 1,
        Extension = 2,
        ExtensionGeneric = 3,
    }
}
