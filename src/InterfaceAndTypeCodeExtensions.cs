/*
 * Exposes Type.GetInterfaces and Type.GetTypeCode as extension methods on Type, and each returns
 * the framework result unchanged, with no caching or filtering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#region InterfaceAndTypeCodeExtensions

internal static class InterfaceAndTypeCodeExtensions {
    public static Type[] GetImplementedInterfaces(this Type @this) {
        return @this.GetInterfaces();
    }

    public static TypeCode GetTypeCodeOf(this Type @this) {
        return Type.GetTypeCode(@this);
    }
}

#endregion
