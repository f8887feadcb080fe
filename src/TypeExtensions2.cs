using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#region TypeExtensions2

internal static class TypeExtensions2 {
    public static Type[] GetImplementedInterfaces(this Type @this) {
        return @this.GetInterfaces();
    }

    public static TypeCode GetTypeCodeOf(this Type @this) {
        return Type.GetTypeCode(@this);
    }
}

#endregion
