/*
 * Small nested helper classes each hold one captured value (a member, method, type, dictionary,
 * prefix or namespace) and expose instance methods that can be passed as delegates. The cache
 * helpers come in pairs with a (string) and a (string, cache) signature, which fit the add and
 * update factories of ConcurrentDictionary.AddOrUpdate; the string argument is ignored. Each cache
 * is a ConcurrentDictionary used as a set of keys, and the byte value is never read here. The
 * filter helpers are Type predicates that test a type's full name or namespace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        private sealed partial class MemberSetHolder
        {
            internal void RemoveMember(MemberInfo member)
            {
                // TryRemove leaves the cache unchanged when the member is absent, so removing a
                // member twice is harmless.
                MemberCache.TryRemove(member, out _);
            }
        }

        /// <summary>
        /// When a cache is created, it holds only the stored field. When an existing cache is
        /// updated, its methods and parameterless properties are dropped first and then the field
        /// is added.
        /// </summary>
        private sealed class StaticFieldState
        {
            public FieldInfo MemberInfoField;

            internal ConcurrentDictionary<MemberInfo, byte> CreateMemberCache(string name)
            {
                var result = new ConcurrentDictionary<MemberInfo, byte>();
                result.TryAdd(MemberInfoField, 1);
                return result;
            }

            internal ConcurrentDictionary<MemberInfo, byte> AddMemberToCache(string name, ConcurrentDictionary<MemberInfo, byte> cache)
            {
                // The cache is wrapped so that RemoveCachedMember can be passed to ForEach; the
                // matching keys are copied to a list first, so no entry is removed while the keys
                // are being filtered.
                var holder = new MemberCacheHolder();
                holder.MemberCacheStore = cache;

                // remove methods and parameterless properties before adding the field
                holder.MemberCacheStore.Keys.Where(DelegateCache.Instance.IsMethodOrParameterlessProperty).ToList().ForEach(holder.RemoveCachedMember);

                // Other fields and members already in the cache are kept; if this field is already
                // present, TryAdd leaves it in place.
                holder.MemberCacheStore.TryAdd(MemberInfoField, 1);
                return holder.MemberCacheStore;
            }
        }

        private sealed class MemberCacheHolder
        {
            public ConcurrentDictionary<MemberInfo, byte> MemberCacheStore;

            internal void RemoveCachedMember(MemberInfo member)
            {
                MemberCacheStore.TryRemove(member, out _);
            }
        }

        private sealed class NamespacePrefixFilter
        {
            public string Prefix;

            internal bool MatchesPrefix(Type type)
            {
                // The added dot makes the match end on a namespace boundary: with Prefix "System",
                // "System.IO.File" matches but "SystemX.Foo" does not. Nested namespaces also
                // match, and a type whose FullName is null is rejected.
                return type.FullName != null && type.FullName.StartsWith(Prefix + ".");
            }
        }

        private sealed class ExtensionMethodState
        {
            public MethodInfo MethodInfoField;

            internal ConcurrentDictionary<MethodInfo, byte> CreateMethodCache(string name)
            {
                var result = new ConcurrentDictionary<MethodInfo, byte>();
                result.TryAdd(MethodInfoField, 1);
                return result;
            }

            /// <summary>
            /// Unlike StaticFieldState, this update only adds the method and keeps every entry
            /// already in the cache.
            /// </summary>
            internal ConcurrentDictionary<MethodInfo, byte> AddMethodToCache(string name, ConcurrentDictionary<MethodInfo, byte> cache)
            {
                cache.TryAdd(MethodInfoField, 1);
                return cache;
            }
        }

        private sealed class DictionaryRegistration
        {
            public Dictionary<string, object> ExpectedDictionary;

            internal bool MatchesDictionary(KeyValuePair<Guid, Dictionary<string, object>> entry)
            {
                // Dictionary does not overload ==, so this compares references: only the very same
                // dictionary instance matches, not one with equal contents.
                return entry.Value == ExpectedDictionary;
            }
        }

        private sealed class MemberCacheSeed
        {
            public MemberInfo SeedMember;

            internal ConcurrentDictionary<MemberInfo, byte> CreateSeedCache(string name)
            {
                var result = new ConcurrentDictionary<MemberInfo, byte>();
                result.TryAdd(SeedMember, 1);
                return result;
            }

            internal ConcurrentDictionary<MemberInfo, byte> AddSeedToCache(string name, ConcurrentDictionary<MemberInfo, byte> cache)
            {
                cache.TryAdd(SeedMember, 1);
                return cache;
            }
        }

        private sealed class TypeRegistration
        {
            public Type ResolvedType;

            /// <summary>
            /// Both resolvers ignore their arguments and return the same stored type.
            /// </summary>
            internal Type ResolveType(string name, Type type)
            {
                return ResolvedType;
            }

            internal Type ResolveGenericType(string name, Type type)
            {
                return ResolvedType;
            }
        }

        private sealed class NamespaceMatcher
        {
            public string TargetNamespace;

            internal bool InNamespace(Type type)
            {
                // This is an exact comparison, so types in nested namespaces do not match; a type
                // without a namespace matches only when TargetNamespace is null.
                return type.Namespace == TargetNamespace;
            }
        }

        private sealed class AliasTypeFilter
        {
            public string AliasPrefix;
            public EvalContext Owner;

            internal bool StartsWithAliasPrefix(Type type)
            {
                return type.FullName != null && type.FullName.StartsWith(AliasPrefix + ".");
            }

            internal bool IsKnownAlias(Type type)
            {
                // Types with a null or empty FullName are rejected before the owner's AliasTypes
                // lookup.
                return !string.IsNullOrEmpty(type.FullName) && Owner.AliasTypes.ContainsKey(type.FullName);
            }
        }
    }
}
