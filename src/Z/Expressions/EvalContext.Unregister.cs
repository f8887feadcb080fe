/*
 * Removes entries from the context's alias caches, either by exact key or by reflecting over a
 * type, assembly or namespace and passing the members found to narrower overloads. All methods
 * change dictionaries shared by the whole context, such as AliasStaticMembers,
 * AliasExtensionMethods and AliasNames, and return the same instance so calls can be chained. A
 * missing name or member is skipped without error, because TryGetValue and TryRemove only report
 * false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        /// <summary>
        /// Static members are grouped by simple name, so the set for the member's Name is found
        /// first and only that exact MemberInfo is removed from it. Other members with the same
        /// name stay registered, and the name key stays even if its set becomes empty.
        /// </summary>
        public EvalContext UnregisterStaticProperty(params MemberInfo[] properties)
        {
            foreach (MemberInfo member in properties)
            {
                if (AliasStaticMembers.TryGetValue(member.Name, out ConcurrentDictionary<MemberInfo, byte> aliases))
                {
                    aliases.TryRemove(member, out _);
                }
            }

            return this;
        }

        public EvalContext UnregisterStaticField(params Type[] types)
        {
            foreach (Type type in types)
            {
                // Only public static fields are collected, so non-public static fields are left in
                // place by this overload.
                FieldInfo[] fieldInfos = type.GetFields(BindingFlags.Public | BindingFlags.Static);

                UnregisterStaticField(fieldInfos);
            }

            return this;
        }

        public EvalContext UnregisterStaticField(params MemberInfo[] fields)
        {
            foreach (MemberInfo member in fields)
            {
                if (AliasStaticMembers.TryGetValue(member.Name, out ConcurrentDictionary<MemberInfo, byte> aliases))
                {
                    aliases.TryRemove(member, out _);
                }
            }

            return this;
        }

        public EvalContext UnregisterNamespace(Assembly assembly, string name)
        {
            // Namespace is compared with ==, so only an exact match counts: for "A.B", types in
            // "A.B.C" are not unregistered.
            Type[] types = assembly.GetTypes().Where(r => r.Namespace == name).ToArray();

            // An assembly with no types in that namespace leads to no UnregisterType call.
            if (types.Length > 0)
            {
                UnregisterType(
                    types.Where(r => r.Namespace == name)
                         .ToArray());
            }

            return this;
        }

        public EvalContext UnregisterLocalVariable(params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                // Keys are matched by exact string, and aliases that are not present are ignored.
                AliasLocalVariables.TryRemove(alias, out _);
            }

            return this;
        }

        #region Methods

        /// <summary>
        /// Remove the alias from the cache
        /// </summary>
        public EvalContext UnregisterAlias(params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                AliasNames.TryRemove(alias, out _);
            }

            return this;
        }

        /// <summary>
        /// Remove all items from the context
        /// </summary>
        public EvalContext UnregisterAll()
        {
            // Each cache is cleared on its own, so the order has no effect.
            // AutoAddMissingTypeAssemblies is emptied here too, even though no other method in
            // this file touches it.
            AliasExtensionMethods.Clear();
            AliasDictionaryGlobalVariables.Clear();
            AliasGlobalConstants.Clear();
            AliasGlobalVariables.Clear();
            AliasLocalVariables.Clear();
            AliasMembers.Clear();
            AliasNames.Clear();
            AliasTypes.Clear();
            AliasKeywords.Clear();
            AliasStaticMembers.Clear();
            AutoAddMissingTypeAssemblies.Clear();

            return this;
        }

        /// <summary>
        /// Remove all items from namespaces of the specified assembly from the context
        /// </summary>
        public EvalContext UnregisterAssembly(params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                // GetTypes returns every type in the assembly, non-public ones included, whatever
                // their namespace.
                Type[] types = assembly.GetTypes();

                UnregisterType(types);
            }

            return this;
        }

        public EvalContext UnregisterExtensionMethod(params Type[] types)
        {
            foreach (Type type in types)
            {
                // Unlike UnregisterMember(Type), this also picks non-public static methods, but
                // only those marked with ExtensionAttribute; inherit is false, so only the
                // method's own attribute counts.
                MethodInfo[] extensionMethods
                    = type.GetMethods(BindingFlags.Public
                                    | BindingFlags.NonPublic
                                    | BindingFlags.Static).Where(m => m.IsDefined(typeof(ExtensionAttribute), false)).ToArray();

                UnregisterExtensionMethod(extensionMethods);
            }

            return this;
        }

        public EvalContext UnregisterExtensionMethod(params MethodInfo[] extensionMethods)
        {
            foreach (MethodInfo extensionMethod in extensionMethods)
            {
                // An extension method is removed both from the general member registrations and
                // from the set keyed by its name in AliasExtensionMethods.
                UnregisterMember(extensionMethod);

                if (AliasExtensionMethods.TryGetValue(extensionMethod.Name, out ConcurrentDictionary<MethodInfo, byte> aliases))
                {
                    aliases.TryRemove(extensionMethod, out _);
                }
            }

            return this;
        }

        public EvalContext UnregisterExtensionMethod(params string[] extensionMethods)
        {
            foreach (string extensionMethod in extensionMethods)
            {
                if (AliasExtensionMethods.TryGetValue(extensionMethod,
                                                      out ConcurrentDictionary<MethodInfo, byte>
                                                          aliases))
                {
                    // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside
                    // this loop does not break the enumeration.
                    foreach (MethodInfo method in aliases.Keys)
                    {
                        UnregisterMember(method);

                        aliases.TryRemove(method, out _);
                    }
                }
            }

            return this;
        }

        public EvalContext UnregisterGlobalConstant(params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                AliasGlobalConstants.TryRemove(alias, out _);
            }

            return this;
        }

        public EvalContext UnregisterGlobalVariable(params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                AliasGlobalVariables.TryRemove(alias, out _);
            }

            return this;
        }

        public EvalContext UnregisterGlobalVariable(Dictionary<string, object> dictionary)
        {
            // Dictionaries are matched by reference, not by contents, so a separate dictionary
            // holding the same pairs does not match.
            List<KeyValuePair<Guid, Dictionary<string, object>>> keys
                = AliasDictionaryGlobalVariables.Where(r => ReferenceEquals(r.Value, dictionary)).ToList();

            // Removal happens only when exactly one Guid key maps to this instance. If the same
            // dictionary is stored under two keys, keys.Count is 2 and nothing is removed.
            if (keys.Count == 1)
            {
                AliasDictionaryGlobalVariables.TryRemove(keys.First().Key, out _);
            }

            return this;
        }

        public EvalContext UnregisterMember(params Type[] types)
        {
            foreach (Type type in types)
            {
                // Only public constructors, fields, methods and properties, both instance and
                // static, are gathered. Non-public members and nested types are not passed on.
                ConstructorInfo[] constructors = type.GetConstructors(BindingFlags.Public
                                                                    | BindingFlags.Instance
                                                                    | BindingFlags.Static);

                FieldInfo[] fields = type.GetFields(BindingFlags.Public
                                                  | BindingFlags.Instance
                                                  | BindingFlags.Static);

                MethodInfo[] methods = type.GetMethods(BindingFlags.Public
                                                     | BindingFlags.Instance
                                                     | BindingFlags.Static);

                PropertyInfo[] properties = type.GetProperties(BindingFlags.Public
                                                             | BindingFlags.Instance
                                                             | BindingFlags.Static);

                // Property accessors such as get_X are public methods too, so they are also in the
                // methods array and are passed on in the next call.
                UnregisterMember(properties);
                UnregisterMember(methods);
                UnregisterMember(constructors);
                UnregisterMember(fields);
            }

            return this;
        }

        #endregion
    }
}
