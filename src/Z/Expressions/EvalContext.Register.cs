namespace Z.Expressions
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using Compiler.Shared;

    /// <summary>Represents an evaluation context.</summary>
    public partial class EvalContext : IDisposable
    {
        #region Methods

        /// <summary>Returns whether all static properties of the type are already registered.</summary>
        /// <param name="type">The type containing the properties.</param>
        /// <returns>true if every static property is registered, false if not.</returns>
        public bool IsRegisteredStaticProperty(Type type)
        {
            // A type with no public static properties counts as registered, since the loop never
            // runs and the result stays true.
            var result = true;

            foreach (var property in type.GetProperties(BindingFlags.Static | BindingFlags.Public))
            {
                // Stops at the first property that is not registered, so a single miss makes the
                // whole type report false.
                result = IsRegisteredStaticProperty(property);
                if (!result)
                    break;
            }

            return result;
        }

        /// <summary>Returns whether the property is an already registered static property.</summary>
        /// <param name="property">The property.</param>
        /// <returns>true if registered static property, false if not.</returns>
        public bool IsRegisteredStaticProperty(PropertyInfo property)
        {
            var result = false;

            // Static members are keyed by simple name, and several members from different types
            // can share one name, so the name lookup alone is not enough.
            if (AliasStaticMembers.TryGetValue(property.Name, out var member))
            {
                // Checks for this exact PropertyInfo, so a same-named property from another type
                // does not count as registered.
                result = member.ContainsKey(property);
            }

            return result;
        }

        /// <summary>Returns whether the name is an already registered type.</summary>
        /// <param name="name">The name of the type.</param>
        /// <returns>true if registered type, false if not.</returns>
        public bool IsRegisteredType(string name)
        {
            return AliasTypes.ContainsKey(name);
        }

        /// <summary>Returns whether the type is an already registered type.</summary>
        /// <param name="type">The type.</param>
        /// <returns>true if registered type, false if not.</returns>
        public bool IsRegisteredType(Type type)
        {
            var result = false;

            // The short name is tried first. If it maps to a different type, the full name is
            // checked next.
            if (AliasTypes.TryGetValue(type.Name, out var found))
            {
                // Compares the stored type with this one, so a different type registered under the
                // same name does not count.
                result = found == type;
            }

            if (!result && AliasTypes.TryGetValue(type.FullName, out found))
            {
                result = found == type;
            }

            return result;
        }

        /// <summary>Registers using directive.</summary>
        /// <param name="name">The name.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterUsingDirective(string name)
        {
            // Matches the namespace exactly, so types in nested namespaces are not included. This
            // differs from RegisterNamespace, which matches by prefix.
            var types = LoadableTypeCollector.LoadTypes(AppDomain.CurrentDomain.GetAssemblies()).Where(x => x.Namespace == name).ToList();

            if (types.Count > 0)
            {
                // Two loaded assemblies that both define the same full type name would make the
                // directive ambiguous. In that case nothing is registered and the call throws
                // instead.
                var count = types.Select(x => x.FullName).Distinct().Count();
                if (count != types.Count)
                {
                    // Only the first five duplicated names are listed, which keeps the exception
                    // message short.
                    var typesName = types.Select(x => x.FullName)
                        .GroupBy(x => x)
                        .Where(x => x.Count() != 1)
                        .Select(x => x.Key)
                        .Take(5)
                        .ToList();

                    throw new Exception("Oops! the following types has been found in multiple assemblies: " + string.Join(",", typesName));
                }

                RegisterType(types.ToArray());
            }

            return this;
        }

        /// <summary>Registers keyword.</summary>
        /// <param name="keyword">The keyword.</param>
        /// <param name="extensionMethodName">The extension method name.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterKeyword(string keyword, string extensionMethodName)
        {
            // Re-registering an existing keyword replaces its extension method name and does not
            // throw.
            AliasKeywords.AddOrUpdate(keyword, x => extensionMethodName, (x, y) => extensionMethodName);

            return this;
        }

        /// <summary>Registers auto add missing type assemblies.</summary>
        /// <param name="assemblies">The assemblies.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterAutoAddMissingTypeAssembly(params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies)
            {
                // TryAdd ignores an assembly that is already present, so repeated calls are
                // harmless.
                AutoAddMissingTypeAssemblies.TryAdd(assembly, assembly);
            }

            return this;
        }

        internal EvalContext RegisterEntityFramework(IQueryable query)
        {
            // The provider is detected from the query's runtime type name. Any query type outside
            // the System.Data.Entity namespace is rejected.
            if (query.GetType().FullName != null && query.GetType().FullName.StartsWith("System.Data.Entity"))
                EntityFrameworkSupport.RegisterAdoProviderFunctions(query, this);
            else
                throw new Exception("Oops! We cannot retrieve the EF assembly from the current query.");

            return this;
        }

        internal EvalContext RegisterEntityFrameworkCore(IQueryable query)
        {
            // Same check as the EF path, but it only accepts query types from the
            // Microsoft.EntityFrameworkCore namespace.
            if (query.GetType().FullName != null && query.GetType().FullName.StartsWith("Microsoft.EntityFrameworkCore"))
                EntityFrameworkSupport.RegisterEfCoreProvider(query, this);
            else
                throw new Exception("Oops! We cannot retrieve the EF Core assembly from the current query.");

            return this;
        }

        /// <summary>Registers the global method.</summary>
        /// <param name="types">The types.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterStaticMethod(params Type[] types)
        {
            foreach (var type in types)
            {
                RegisterStaticMethod(type.GetMethods(BindingFlags.Static | BindingFlags.Public));
            }

            return this;
        }

        /// <summary>Registers the global method.</summary>
        /// <param name="methods">The methods.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterStaticMethod(params MethodInfo[] methods)
        {
            foreach (var method in methods)
            {
                // Members that share a name are collected in one set. The add factory seeds the
                // set, and the update factory adds to the existing set without replacing it. The
                // byte value is unused and only turns the dictionary into a set.
                AliasStaticMembers.AddOrUpdate(method.Name, x =>
                {
                    var dic = new ConcurrentDictionary<MemberInfo, byte>();
                    // Adding the same method twice has no effect, because it is already a key.
                    dic.TryAdd(method, (byte)0);
                    return dic;
                }, (x,y) =>
                {
                    y.TryAdd(method, (byte)0);
                    return y;
                });
            }

            return this;
        }

        /// <summary>Registers the global property.</summary>
        /// <param name="types">The types.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterStaticProperty(params Type[] types)
        {
            foreach (var type in types)
            {
                RegisterStaticProperty(type.GetProperties(BindingFlags.Static | BindingFlags.Public));
            }

            return this;
        }

        /// <summary>Registers the global property.</summary>
        /// <param name="properties">The properties.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterStaticProperty(params PropertyInfo[] properties)
        {
            foreach (var property in properties)
            {
                // Same name-keyed set as for static methods, so a property and a method with the
                // same name end up in one set.
                AliasStaticMembers.AddOrUpdate(property.Name, x =>
                {
                    var dic = new ConcurrentDictionary<MemberInfo, byte>();
                    dic.TryAdd(property, (byte)0);
                    return dic;
                }, (x,y) =>
                {
                    y.TryAdd(property, (byte)0);
                    return y;
                });
            }

            return this;
        }

        /// <summary>Registers the global field.</summary>
        /// <param name="types">The types.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterStaticField(params Type[] types)
        {
            foreach (var type in types)
            {
                RegisterStaticField(type.GetFields(BindingFlags.Static | BindingFlags.Public));
            }

            return this;
        }

        /// <summary>Registers the global field.</summary>
        /// <param name="fields">The fields.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterStaticField(params FieldInfo[] fields)
        {
            foreach (var field in fields)
            {
                // Fields share the name-keyed set with static methods and properties.
                AliasStaticMembers.AddOrUpdate(field.Name, x =>
                {
                    var dic = new ConcurrentDictionary<MemberInfo, byte>();
                    dic.TryAdd(field, (byte)0);
                    return dic;
                }, (x,y) =>
                {
                    y.TryAdd(field, (byte)0);
                    return y;
                });
            }

            return this;
        }

        /// <summary>Registers the namespace.</summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="name">The namespace.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterNamespace(Assembly assembly, string name)
        {
            // Uses a prefix match, so "A.B" also takes in "A.B.C" and any namespace that merely
            // starts with "A.B", such as "A.BX". Types without a namespace are skipped.
            var array = assembly.GetTypes().Where(x => x.Namespace != null && x.Namespace.StartsWith(name)).ToArray();

            if (array.Length != 0)
            {
                RegisterType(array);
            }

            return this;
        }

        /// <summary>Registers a local variable.</summary>
        /// <param name="name">The new local variable name.</param>
        /// <param name="value">The new local variable value.</param>
        /// <returns>EvalContenxt.</returns>
        /// <exception cref="System.Exception">
        /// </exception>
        public EvalContext RegisterLocalVariable(string name, object value)
        {
            // Unlike keywords, a duplicate local variable name throws instead of replacing the
            // existing value.
            if (AliasLocalVariables.TryAdd(name, value) == false)
                throw new Exception($"The alias: '{name}' is already registered.");

            return this;
        }

        /// <summary>Registers an alias.</summary>
        /// <param name="alias">The new alias.</param>
        /// <param name="name">The name.</param>
        /// <returns>EvalContenxt.</returns>
        /// <exception cref="System.Exception">
        /// </exception>
        public EvalContext RegisterAlias(string alias, string name)
        {
            if (AliasNames.TryAdd(alias, name) == false)
                throw new Exception($"The alias: '{alias}' is already registered.");

            return this;
        }

        /// <summary>Registers the assembly.</summary>
        /// <param name="assemblies">The assemblies.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterAssembly(params Assembly[] assemblies)
        {
            foreach (var t in assemblies)
            {
                // Only public top-level types are taken, because IsPublic is false for nested
                // types. GetTypes can throw if the assembly has types that fail to load.
                var types = t.GetTypes().Where(x => x.IsPublic).ToArray();
                RegisterType(types);
            }

            return this;
        }

        /// <summary>Registers the domain assemblies.</summary>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterDomainAssemblies()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Skips mscorlib and dynamic assemblies, and keeps only public top-level types.
            var types = LoadableTypeCollector.LoadTypes(assemblies).Where(x => x.Assembly.GetName().Name != "mscorlib" && x.Assembly.IsDynamic == false && x.IsPublic).ToArray();
            RegisterType(types);

            return this;
        }

        /// <summary>
        /// Registers the extension methods within the specified types.
        /// </summary>
        /// <param name="types">The types where the extension methods are stored.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterExtensionMethod(params Type[] types)
        {
            foreach (var t in types)
            {
                // NonPublic is included, so internal extension methods are registered too. Only
                // methods marked with ExtensionAttribute are taken.
                var methods = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(x => x.IsDefined(typeof(ExtensionAttribute), false)).ToArray();
                RegisterExtensionMethod(methods);
            }

            return this;
        }

        /// <summary>Registers an extension method.</summary>
        /// <param name="extensionMethods">The extension methods.</param>
        /// <returns>EvalContenxt.</returns>
        public EvalContext RegisterExtensionMethod(params MethodInfo[] extensionMethods)
        {
            foreach (var method in extensionMethods)
            {
                AliasExtensionMethods.AddOrUpdate(method.Name, x =>
                {
                    var dic = new ConcurrentDictionary<MethodInfo, byte>();
                    dic.TryAdd(method, (byte)0);
                    return dic;
                }, (x,y) =>
                {
                    y.TryAdd(method, (byte)0);
                    return y;
                });

                // Each extension method is also passed to RegisterMember, in addition to the
                // extension method table.
                RegisterMember(method);
            }

            return this;
        }

        /// <summary>Registers a global comnstant.</summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        /// <returns>EvalContenxt.</returns>
        /// <exception cref="System.Exception">
        /// </exception>
        public EvalContext RegisterGlobalConstant(string name, object value)
        {
            // The value is wrapped as a constant expression once, at registration time. A
            // duplicate name throws.
            if (AliasGlobalConstants.TryAdd(name, Expression.Constant(value)) == false)
                throw new Exception($"The alias: '{name}' is already registered.");

            return this;
        }

        #endregion
    }
}
