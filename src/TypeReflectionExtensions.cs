/*
 * Reflection helpers over Type and MemberInfo. One decides whether a nested type can be reached
 * through its whole chain of enclosing types under given binding flags. One reads the declared
 * type of a field or property, and one maps a type to its C# keyword name where one exists.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;

#region TypeReflectionExtensions

internal static class TypeReflectionExtensions {
    public static bool IsVisibleAsNestedType(this Type @this, BindingFlags flags) {
        bool visible = true;

        var current = @this;
        // Walks outward through ReflectedType, and a top-level type never enters the loop, so it
        // counts as visible. Example: for A.B.C with Public flags, B must list C and A must list
        // B; if either lookup misses, the result is false.
        while(visible && current.ReflectedType != null) {
            var nestedTypes = current.ReflectedType.GetNestedTypes(flags);
            if(nestedTypes == null || nestedTypes.Length == 0) {
                visible = false;
                continue;
            }

            // Matching is by simple Name only, so any nested type sharing the name passes and a
            // differently named one fails.
            var matches = nestedTypes.Where(it => it.Name == current.Name).ToList();
            if(matches.Count > 0) {
                current = current.ReflectedType;
                continue;
            }

            visible = false;
        }

        return visible;
    }

    internal static Type GetMemberType(this MemberInfo @this) {
        var field = @this as System.Reflection.FieldInfo;
        var property = @this as System.Reflection.PropertyInfo;
        // Any other member kind, such as a method or an event, yields null.
        return field != null ? field.FieldType : (property != null ? property.PropertyType : null);
    }

    internal static string GetCSharpTypeName(this Type @this) {
        if(@this == typeof(object)) {
            return "object";
        }

        if(@this == typeof(bool)) {
            return "bool";
        }

        if(@this == typeof(char)) {
            return "char";
        }

        if(@this == typeof(sbyte)) {
            return "sbyte";
        }

        if(@this == typeof(byte)) {
            return "byte";
        }

        if(@this == typeof(short)) {
            return "short";
        }

        if(@this == typeof(ushort)) {
            return "ushort";
        }

        if(@this == typeof(int)) {
            return "int";
        }

        if(@this == typeof(uint)) {
            return "uint";
        }

        if(@this == typeof(long)) {
            return "long";
        }

        if(@this == typeof(ulong)) {
            return "ulong";
        }

        if(@this == typeof(float)) {
            return "float";
        }

        if(@this == typeof(double)) {
            return "double";
        }

        if(@this == typeof(decimal)) {
            return "decimal";
        }

        if(@this == typeof(string)) {
            return "string";
        }

        if(@this == typeof(Enum)) {
            return "enum";
        }

        // The fallback is Type.Name without a namespace, so int[] gives Int32[] and List<int>
        // gives List`1.
        return @this.Name;
    }
}

#endregion
