using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis.CSharp;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        /// <summary>Registers the given name and value as the global variable.</summary>
        /// <param name="name">The name of the variable that can be used when evaluating an expression.</param>
        /// <param name="value">The value of the variable.</param>
        /// <returns>An EvalContext</returns>
        /// <exception cref="System.Exception">
        /// When the alias is already defined with another value or type
        /// </exception>
        public EvalContext RegisterGlobalVariable(string name, object value, bool includeMembers = false)
        {
            // Registration fails on a duplicate name even when the value is the same, so a name
            // stays bound to its first value until it is removed.
            if (!AliasGlobalVariables.TryAdd(name, value))
            {
                throw new System.Exception(string.Format(ExceptionMessage.UnexpectedAliasRegistered, name));
            }

            if (includeMembers)
            {
                // With includeMembers set, a null value throws here, after the name has already
                // been added to the global variables.
                System.Type globalVariableType = value.GetType();
                // Indexers are left out because they need arguments and cannot be read as a plain
                // name.
                var publicPropertyInfos = globalVariableType.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public).Where(x => x.GetIndexParameters().Length == 0).ToArray();
                var publicFieldInfos = globalVariableType.GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);
                var publicMethodInfos = globalVariableType.GetMethods(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

                // The value is captured as a constant, so the property and field expressions below
                // read the current state of this same instance each time they run.
                var valueExpression = Expression.Constant(value);

                for (var i = 0; i < publicPropertyInfos.Length; i++)
                {
                    var publicPropertyInfo = publicPropertyInfos[i];

                    // A member name already exposed by an earlier global variable keeps its first
                    // binding; later variables with the same member name never replace it.
                    if (!AliasGlobalExpressionVariables.ContainsKey(publicPropertyInfo.Name))
                    {
                        AliasGlobalExpressionVariables.TryAdd(publicPropertyInfo.Name, Expression.Property(valueExpression, publicPropertyInfo));
                    }
                }

                foreach (var publicFieldInfo in publicFieldInfos)
                {
                    if (!AliasGlobalExpressionVariables.ContainsKey(publicFieldInfo.Name))
                    {
                        AliasGlobalExpressionVariables.TryAdd(publicFieldInfo.Name, Expression.Field(valueExpression, publicFieldInfo));
                    }
                }

                // Overloads are stored together under one name with the instance expression, so
                // call resolution can pick among them later.
                foreach (var group in publicMethodInfos.GroupBy(x => x.Name))
                {
                    var methodList = group.ToList();

                    if (!AliasGlobalMethodVariables.ContainsKey(methodList[0].Name))
                    {
                        AliasGlobalMethodVariables.TryAdd(methodList[0].Name, new Tuple<List<MethodInfo>, Expression>(methodList, valueExpression));
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Registers the given dictionary as a global variable. This allows to use
        /// the bracket variable syntax (eg: @[MyKey]) to access the dictionary value (eg: value)
        /// when evaluating an expression.
        /// </summary>
        /// <param name="dictionary">The dictionary to expose as a global variable.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext RegisterGlobalVariable(Dictionary<string, object> dictionary)
        {
            // The check compares references, so a different dictionary with equal contents is
            // still accepted.
            if (AliasDictionaryGlobalVariables.Any(x => x.Value == dictionary))
                throw new System.Exception("Oops! The dictionary has already been added to the global variable list.");

            // A new Guid is the key, so the entry can only be found again by scanning for the
            // dictionary itself.
            AliasDictionaryGlobalVariables.TryAdd(System.Guid.NewGuid(), dictionary);

            return this;
        }

        /// <summary>Registers the given types as the members that can be used in an expression.</summary>
        /// <param name="types">The type list to register.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext RegisterMember(params System.Type[] types)
        {
            for (var index = 0; index < types.Length; index++)
            {
                System.Type type = types[index];

                // Both static and instance public members are registered, through the MemberInfo
                // overload, in the order constructors, fields, methods, properties.
                var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                var fields = type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);

                RegisterMember(constructors);
                RegisterMember(fields);
                RegisterMember(methods);
                RegisterMember(properties);
            }

            return this;
        }

        /// <summary>Registers the given members that can be used in the expression.</summary>
        /// <param name="members">The members list to register.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext RegisterMember(params MemberInfo[] members)
        {
            for (var i = 0; i < members.Length; i++)
            {
                var member = members[i];

                // Members are grouped by simple name, so overloads and same-named members of
                // different types share one set; re-registering the same MemberInfo leaves that
                // set unchanged.
                AliasMembers.AddOrUpdate(
                    member.Name
                    , new ConcurrentDictionary<MemberInfo, byte> { [member] = 0 }
                    , (s, bag) =>
                    {
                        if (!bag.ContainsKey(member))
                            bag.TryAdd(member, 0);

                        return bag;
                    });
            }

            return this;
        }

        /// <summary>Registers the given members that can be used in the expression.</summary>
        /// <param name="types">The types whose static members to register.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext RegisterStaticMember(params System.Type[] types)
        {
            RegisterStaticField(types);
            RegisterStaticMethod(types);
            RegisterStaticProperty(types);
            return this;
        }

        /// <summary>Registers the given members that can be used in the expression.</summary>
        /// <param name="members">The members list to register.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext RegisterStaticMember(params MemberInfo[] members)
        {
            // Only fields, methods and properties are passed on; constructors and other member
            // kinds in the input are ignored.
            var methods = members.OfType<MethodInfo>();
            var fields = members.OfType<FieldInfo>();
            var properties = members.OfType<PropertyInfo>();

            RegisterStaticField(fields.ToArray());
            RegisterStaticMethod(methods.ToArray());
            RegisterStaticProperty(properties.ToArray());
            return this;
        }

        /// <summary>Registers the given types as the types that can be used in an expression.</summary>
        /// <param name="types">The type list to register.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext RegisterType(params System.Type[] types)
        {
            for (var index = 0; index < types.Length; index++)
            {
                System.Type type = types[index];

                // Each type is reachable both by its short name and by its full name; a later type
                // with the same short name replaces the earlier one under that key.
                AliasTypes.AddOrUpdate(
                    type.Name
                    , type
                    , (s, t) => type);

                AliasTypes.AddOrUpdate(
                    type.FullName
                    , type
                    , (s, t) => type);
            }

            // Extension methods of the registered types are made available as well, after all
            // types have been aliased.
            RegisterExtensionMethod(types);

            return this;
        }

        /// <summary>Tokenize the given expression code.</summary>
        /// <param name="code">The expression to tokenize.</param>
        /// <returns>
        /// A list of a <see cref="TokenInfo"/>.
        /// </returns>
        public List<TokenInfo> Tokenize(string code)
        {
            // The tokenizer uses this context's character and equals-operator options, so tokens
            // match how this context would parse the same code.
            return SyntaxParser.Tokenize(new SyntaxParserOptions { ForceCharAsString = ForceCharAsString, UseEqualsAssignmentAsEqualsOperator = UseEqualsAssignmentAsEqualsOperator }, code, false);
        }

        /// <summary>Unregisters the using directive.</summary>
        /// <param name="name">The namespace of the using directive to unregister.</param>
        /// <returns>
        /// An EvalContext
        /// </returns>
        public EvalContext UnregisterUsingDirective(string name)
        {
            // Every type in the loaded assemblies whose namespace matches exactly is unregistered;
            // nested namespaces are not included, and with no match nothing changes.
            var types = LoadableTypeCollector.LoadTypes(System.AppDomain.CurrentDomain.GetAssemblies()).Where(x => x.Namespace == name).ToList();

            if (types.Count > 0)
            {
                UnregisterType(types.ToArray());
            }

            return this;
        }

        /// <summary>Unregisters the keyword from the list of aliased keywords.</summary>
        /// <param name="keyword">The keyword to unregister.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext UnregisterKeyword(string keyword)
        {
            // Removing a keyword that is not registered does nothing.
            AliasKeywords.TryRemove(keyword, out var keywordValue);

            return this;
        }
        
        /// <summary>Unregisters the add missing type assemblies.</summary>
        /// <param name="assemblies">The assembly list.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext UnregisterAutoAddMissingTypeAssembly(params System.Reflection.Assembly[] assemblies)
        {
            for (var index = 0; index < assemblies.Length; index++)
            {
                System.Reflection.Assembly assembly = assemblies[index];
                // Assemblies that were never added are ignored.
                AutoAddMissingTypeAssemblies.TryRemove(assembly, out var assemblyValue);
            }

            return this;
        }

        /// <summary>Unregisters the static method.</summary>
        /// <param name="types">The types to unregister the static methods.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext UnregisterStaticMethod(params System.Type[] types)
        {
            for (var index = 0; index < types.Length; index++)
            {
                System.Type type = types[index];
                // Only public static methods are taken here, matching what the static registration
                // exposes.
                var staticMethods = type.GetMethods(BindingFlags.Public | BindingFlags.Static);

                UnregisterStaticMethod(staticMethods);
            }

            return this;
        }

        /// <summary>Unregisters the static method.</summary>
        /// <param name="methods">The methods you want to unregister</param>
        /// <returns>An EvalContext</returns>
        public EvalContext UnregisterStaticMethod(params MemberInfo[] methods)
        {
            for (var index = 0; index < methods.Length; index++)
            {
                MemberInfo method = methods[index];

                // A name that was never registered is skipped; only the given MemberInfo is
                // removed and other overloads under the same name stay registered.
                if (AliasStaticMembers.TryGetValue(method.Name, out var values))
                {
                    values.TryRemove(method, out var result);
                }
            }

            return this;
        }

        /// <summary>Unregisters the static method.</summary>
        /// <param name="extensionMethods">The extension methods name you want to unregister</param>
        /// <returns>An EvalContext</returns>
        public EvalContext UnregisterStaticMethod(params string[] extensionMethods)
        {
            for (var index = 0; index < extensionMethods.Length; index++)
            {
                string method = extensionMethods[index];

                // Every member registered under this name is removed, not only extension methods;
                // the empty set stays in place under the name.
                if (AliasStaticMembers.TryGetValue(method, out var values))
                {
                    foreach (var item in values.Keys)
                        values.TryRemove(item, out var result);
                }
            }

            return this;
        }

        /// <summary>Unregisters the static property.</summary>
        /// <param name="types">The types to unregister the static properties.</param>
        /// <returns>An EvalContext</returns>
        public EvalContext UnregisterStaticProperty(params System.Type[] types)
        {
            for (var index = 0; index < types.Length; index++)
            {
                System.Type type = types[index];
                // Only public static properties are taken, matching what the static property
                // registration exposes.
                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Static);

                UnregisterStaticProperty(properties);
            }

            return this;
        }
    }
}
