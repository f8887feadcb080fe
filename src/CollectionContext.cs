using System;
using System.Reflection;

/// <summary>
/// Finds the instance range-add method of a collection, such as List&lt;T&gt;.AddRange, that takes
/// CollectionType.
/// </summary>
internal class CollectionContext
{
    internal Type CollectionType;

    internal bool IsMatchingMethod(MethodInfo method)
    {
        var parameters = method.GetParameters();
        return method.Name == "AddRange" && parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(CollectionType);
    }
}
