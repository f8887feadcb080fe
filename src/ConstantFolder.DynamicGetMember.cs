/*
 * Reads a named member from an object at runtime, trying three sources in turn: the keys of an
 * ExpandoObject, then reflection over properties and fields, then a C# runtime binder call site.
 * Reflection lookups always include instance members, and with IgnoreCase an exact-case pass runs
 * before the case-insensitive one. Binder call sites are cached in MemberCallSiteCache by type and
 * member name. If the binder call throws, option.Resolver supplies the value, or the exception is
 * rethrown when no resolver is set.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal static partial class ConstantFolder
{
internal static object DynamicGetMember(object obj, string name, DynamicGetMemberOptions option)
    {
        var expando = obj as ExpandoObject;
        var success = false;
        object ret = null;
        if(expando != null)
        {
            var dict = (IDictionary<string, object>)expando;
            if(dict.TryGetValue(name, out ret))
            {
                success = true;
            }
            else if(option.BindingOptions.HasFlag(BindingFlags.IgnoreCase))
            {
                // If the keys "Id" and "ID" both exist and the lookup is "id", the count is 2, so
                // nothing is taken and the search moves on to reflection.
                var keysfound = dict.Keys.Where(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
                if(keysfound.Count == 1)
                {
                    ret = dict[keysfound[0]];
                    success = true;
                }
            }
        }
        if(!success)
        {
            var type = obj.GetType();
            var flags = option.BindingOptions;
            // Instance is added so that flags such as Public alone still find instance members.
            if(!flags.HasFlag(BindingFlags.Instance))
            {
                flags |= BindingFlags.Instance;
            }
            if(flags.HasFlag(BindingFlags.IgnoreCase))
            {
                // The exact-case pass comes first so that a member spelled exactly like name wins
                // over others that differ only in case.
                var exactFlags = flags & ~BindingFlags.IgnoreCase;
                {
                    var prop1 = type.GetProperty(name, exactFlags);
                    if(prop1 != null)
                    {
                        return prop1.GetValue(obj, null);
                    }
                    {
                        var field = type.GetField(name, exactFlags);
                        if(field != null)
                        {
                            return field.GetValue(obj);
                        }
                    }
                }
            }
            {
                var prop = type.GetProperty(name, flags);
                if(prop != null)
                {
                    return prop.GetValue(obj, null);
                }
                {
                    var field = type.GetField(name, flags);
                    if(field != null)
                    {
                        return field.GetValue(obj);
                    }
                }
            }
            // For example, member Bar on type MyApp.Foo gives the key "MyApp.Foo:Z:Bar".
            var key = $"{type.FullName}:Z:{name}";
            CallSiteBinder binder = null;
            if(!MemberCallSiteCache.TryGetValue(key, out CallSite result))
            {
                binder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(CSharpBinderFlags.None, name, typeof(object),
                                                     new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)});
            }
            var callsite = result as CallSite<Func<CallSite, object, object>> ?? CallSite<Func<CallSite, object, object>>.Create(binder);
            if(binder != null)
            {
                // If another thread has already added this key, TryAdd leaves the cache unchanged,
                // but this call site is still used below.
                MemberCallSiteCache.TryAdd(key, callsite);
            }
            try
            {
                return callsite.Target(callsite, obj);
            }
            catch
            {
                // Any exception thrown by the binder call lands here. The resolver's result is
                // stored in ret and returned at the end.
                if(option.Resolver != null)
                {
                    ret = option.Resolver.Invoke(obj, name);
                }
                else
                {
                    throw;
                }
            }
        }
        return ret;
    }
}
