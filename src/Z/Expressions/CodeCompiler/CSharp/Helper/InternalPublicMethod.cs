/*
 * Holds lazily cached MethodInfo lookups for DateTime.Parse(string, IFormatProvider) and for this
 * class's own public static helpers, along with those helpers. Each cached method has a plain
 * settable property backed by a static field and a Get…MethodInfo property that runs the
 * reflection lookup only while the cached value is null. Because the caches are static, every
 * caller shares them, and setting one to null forces a fresh lookup on the next access. The
 * helpers give null-tolerant string conversion, list conversion that reuses an existing list, and
 * adding or removing the elements of one collection to or from another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeCompiler.CSharp.Helper
{
    /// <summary>
    /// The class is hidden from COM clients.
    /// </summary>
    [ComVisible(false)]
    public class InternalPublicMethod
    {
        private static MethodInfo _getDateTimeParseMethodInfo;
        private static MethodInfo _getToStringSafeMethodInfo;
        private static MethodInfo _getAddRangeMethodInfo;
        private static MethodInfo _getToListOptimizedMethodInfo;
        private static MethodInfo _getRemoveRangeMethodInfo;

        internal static MethodInfo ParseMethod
        {
            get { return _getDateTimeParseMethodInfo; }
            set { _getDateTimeParseMethodInfo = value; }
        }

        internal static MethodInfo GetDateTimeParseMethodInfo
        {
            get
            {
                if (ParseMethod == null)
                {
                    // Selects the Parse overload taking a string and an IFormatProvider;
                    // FirstOrDefault yields null if none matches, and then the lookup repeats on
                    // every access.
                    ParseMethod = typeof(DateTime).GetMethods()
                        .Where(m => m.Name == "Parse" && m.GetParameters().Length == 2
                        && m.GetParameters()[0].ParameterType == typeof(string)
                        && m.GetParameters()[1].ParameterType == typeof(IFormatProvider)).FirstOrDefault();
                }

                return ParseMethod;
            }
        }

        internal static MethodInfo ToStringSafeMethod
        {
            get { return _getToStringSafeMethodInfo; }
            set { _getToStringSafeMethodInfo = value; }
        }

        internal static MethodInfo GetToStringSafeMethodInfo
        {
            get
            {
                if (ToStringSafeMethod == null)
                {
                    // The name and the Public and Static flags must match the helper below, or
                    // GetMethod returns null.
                    ToStringSafeMethod = typeof(InternalPublicMethod).GetMethod("ToStringSafe", BindingFlags.Static | BindingFlags.Public);
                }

                return ToStringSafeMethod;
            }
        }

        internal static MethodInfo AddRangeMethod
        {
            get { return _getAddRangeMethodInfo; }
            set { _getAddRangeMethodInfo = value; }
        }

        internal static MethodInfo GetAddRangeMethodInfo
        {
            get
            {
                if (AddRangeMethod == null)
                {
                    // AddRange is generic, so the cached MethodInfo is an open definition; callers
                    // must close it with MakeGenericMethod before invoking it.
                    AddRangeMethod = typeof(InternalPublicMethod).GetMethod("AddRange", BindingFlags.Static | BindingFlags.Public);
                }
                return AddRangeMethod;
            }
        }

        internal static MethodInfo ToListOptimizedMethod
        {
            get { return _getToListOptimizedMethodInfo; }
            set { _getToListOptimizedMethodInfo = value; }
        }

        internal static MethodInfo GetToListOptimizedMethodInfo
        {
            get
            {
                if (ToListOptimizedMethod == null)
                {
                    // Also an open generic definition that needs MakeGenericMethod with the
                    // element type.
                    ToListOptimizedMethod = typeof(InternalPublicMethod).GetMethod("ToListOptimized", BindingFlags.Static | BindingFlags.Public);
                }
                return ToListOptimizedMethod;
            }
        }

        internal static MethodInfo RemoveRangeMethod
        {
            get { return _getRemoveRangeMethodInfo; }
            set { _getRemoveRangeMethodInfo = value; }
        }

        internal static MethodInfo GetRemoveRangeMethodInfo
        {
            get
            {
                if (RemoveRangeMethod == null)
                {
                    RemoveRangeMethod = typeof(InternalPublicMethod).GetMethod("RemoveRange", BindingFlags.Static | BindingFlags.Public);
                }
                return RemoveRangeMethod;
            }
        }

        public static string ToStringSafe(object stringToResolve)
        {
            // A null input yields an empty string rather than null, so callers can use the result
            // without a null check.
            string result = "";

            if (stringToResolve != null)
            {
                result = stringToResolve.ToString();
            }

            return result;
        }

        public static List<TSource> ToListOptimized<TSource>(IEnumerable<TSource> @this)
        {
            // An existing List is returned as the same instance and not copied, so changes to the
            // result show up in the source.
            var value = @this as List<TSource>;
            if (value != null)
            {
                return value;
            }

            // Any other sequence is copied by Enumerable.ToList, which throws
            // ArgumentNullException for a null source.
            return Enumerable.ToList(@this);
        }

        public static void AddRange<T1>(ICollection<T1> list, ICollection<T1> listToAdd)
        {
            // Elements are added in enumeration order, and duplicates are added as the target
            // collection allows; passing the same List as both arguments makes MoveNext throw
            // InvalidOperationException once the list changes.
            using (IEnumerator<T1> enumerator = listToAdd.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    T1 @object = enumerator.Current;
                    list.Add(@object);
                }
            }
        }

        public static void RemoveRange<T1>(ICollection<T1> list, ICollection<T1> listToRemove)
        {
            using (IEnumerator<T1> enumerator = listToRemove.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    T1 @object = enumerator.Current;
                    // Each element removes at most one matching item, the first occurrence for a
                    // List; elements not present are skipped because Remove just returns false.
                    list.Remove(@object);
                }
            }
        }
    }
}
