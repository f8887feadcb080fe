using System;
using System.Reflection;

/// <summary>
/// The options of a late-bound member read, baked into the tree by ConstantFolder.BuildGetMember:
/// the scope's binding flags, and the factory that answers for a member that is not found.
/// </summary>
internal class DynamicGetMemberOptions
{
    internal BindingFlags BindingOptions { get; set; }

    internal Func<object, string, object> Resolver { get; set; }
}
