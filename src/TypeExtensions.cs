/*
 * Type helpers: a nullability test and a default-value lookup that caches boxed value-type
 * defaults.
 */
using System;
using System.Collections.Concurrent;
internal static class TypeExtensions {
    static readonly ConcurrentDictionary<Type, object> defaultValueCache = new ConcurrentDictionary<Type, object>();
    /// <summary>
    /// True for reference types and Nullable&lt;T&gt;; false for other value types such as int.
    /// </summary>
    public static bool IsNullableType(this Type @this) => !@this.IsValueType || Nullable.GetUnderlyingType(@this) != null;
    public static object GetDefaultValue(this Type @this) {
        object defaultValue = null;
        // Reference types give null; a value type's default comes from Activator.CreateInstance,
        // e.g. 0 for int, and is cached per type.
        if (@this.IsValueType) { if (!defaultValueCache.TryGetValue(@this, out defaultValue)) { defaultValue = Activator.CreateInstance(@this); defaultValueCache.TryAdd(@this, defaultValue); } }
        return defaultValue;
    }
}
