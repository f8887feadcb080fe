using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Z.Expressions.Compiler.Shared
{
#if EF_LICENSE
    [ExcludeFromCodeCoverage]
#endif
    [AttributeUsage(AttributeTargets.Class)]
    [ComVisible(false)]
    public class ZedMethodInfoAttribute : Attribute
    {
    }
}
