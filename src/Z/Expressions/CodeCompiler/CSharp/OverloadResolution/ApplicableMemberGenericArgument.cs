using System;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeCompiler.CSharp.OverloadResolution
{
    /// <summary>Represents an applicable member generic argument.</summary>
    [ComVisible(false)]
    public class ApplicableMemberGenericArgument
    {
        /// <summary>The type.</summary>
        public Type Type;

        /// <summary>The name.</summary>
        public string Name;

        /// <summary>Initializes a new instance of the <see cref="ApplicableMemberGenericArgument" /> class.</summary>
        /// <param name="name">The name.</param>
        public ApplicableMemberGenericArgument(string name)
        {
            // Type stays null until the generic argument with this name has been inferred.
            Name = name;
        }
    }
}
