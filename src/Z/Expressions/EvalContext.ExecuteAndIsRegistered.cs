/*
 * Runs C# code strings through ExpressionCompiler.CompileWithCache and checks what this context
 * has registered. The Execute overloads turn their parameters into a map from names to types, and
 * the shape of the input picks the compiler parameter kind. In smart resolution mode, the
 * positional overload merges named values into one dictionary and passes it to the single-object
 * overload. The IsRegistered checks look up the Alias* collections. Checks that take a whole type,
 * assembly or namespace return true only when every inspected item passes, and they stop at the
 * first failure, so an empty set yields true.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeCompiler.CSharp;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        /// <summary>
        /// Passing an object[] picks the params overload below, not the single-object one, because
        /// an identity conversion is a better match.
        /// </summary>
        public object Execute(string code, params object[] parameters)
        {
            return Execute<object>(code, parameters);
        }

        public TResult Execute<TResult>(string code)
        {
            // With no parameter map and kind None, the compiled delegate takes no input and is
            // invoked straight away.
            var delegateExpression = ExpressionCompiler.CompileWithCache<Func<TResult>>(this, code, null, typeof(TResult), EvalCompilerParameterKind.None, false, false, false);
            return delegateExpression();
        }

        public TResult Execute<TResult>(string code, object parameters)
        {
            // "{0}" always names the whole argument; a null argument is typed as object.
            var parameterTypes = new Dictionary<string, Type>
            {
                {"{0}", parameters != null ? parameters.GetType() : typeof (object)}
            };

            if (parameters is IDictionary)
            {
                // The dictionary's value type becomes the fallback for null entries:
                // Dictionary<string,int> gives Int32, while a non-generic Hashtable has no generic
                // arguments and falls back to object.
                var genericArguments = parameters.GetType().GetGenericArguments();
                var type = genericArguments.Length == 2 ? genericArguments[1] : typeof (object);
                foreach (DictionaryEntry item in (IDictionary) parameters)
                {
                    // Each key is exposed under its ToString() form, so two keys with the same
                    // text would collide in parameterTypes.
                    parameterTypes.Add(item.Key.ToString(), item.Value != null ? item.Value.GetType() : type);
                    // Nested expando values also register their own members under prefixed keys,
                    // so the compiler can resolve member access on them.
                    if (item.Value != null && item.Value is ExpandoObject)
                    {
                        var value = item.Value as ExpandoObject;
                        if (value != null) AddExpandoEntries(item.Key.ToString(), value, parameterTypes);
                    }
                }

                // Kind SingleDictionary: the dictionary itself is the delegate's argument, and its
                // keys act as variable names.
                var delegateExpressionDic = ExpressionCompiler.CompileWithCache<Func<IDictionary, TResult>>(this, code, parameterTypes, typeof (TResult), EvalCompilerParameterKind.SingleDictionary, false, false, false);
                return delegateExpressionDic((IDictionary) parameters);
            }

            // ExpandoObject is not a non-generic IDictionary, so it reaches this branch; its
            // members are registered under the "{0}" key before the untyped compile.
            if (parameters is ExpandoObject)
            {
                var item = (IDictionary<string, object>) parameters;
                AddExpandoEntries("{0}", item, parameterTypes);
            }

            var delegateExpression = ExpressionCompiler.CompileWithCache<Func<object, TResult>>(this, code, parameterTypes, typeof (TResult), EvalCompilerParameterKind.Untyped, false, false, false);
            return delegateExpression(parameters);
        }

        /// <summary>
        /// Each member key is ExpandoPrefix + key + PreferedTypePrefixForFind + member name. The
        /// first type registered for a key wins because of the ContainsKey test. Recursion passes
        /// only the member name as the next key, not the full path.
        /// </summary>
        internal static void AddExpandoEntries(string key, IDictionary<string, object> expando, Dictionary<string, Type> parameterTypes)
        {
            foreach (var member in expando)
            {
                var expandoKey = ExpressionCompiler.ExpandoPrefix + key + ExpressionScope.PreferedTypePrefixForFind + member.Key;
                if (!parameterTypes.ContainsKey(expandoKey)) parameterTypes.Add(expandoKey, member.Value != null ? member.Value.GetType() : typeof (object));
                if (member.Value != null && member.Value is ExpandoObject)
                {
                    var value = member.Value as ExpandoObject;
                    if (value != null) AddExpandoEntries(member.Key, value, parameterTypes);
                }
            }
        }

        public TResult Execute<TResult>(string code, params object[] parameters)
        {
            // Plain mode maps positions to "{i}" names: Execute(code, 5, "a") yields {0}→Int32 and
            // {1}→String, compiled with kind Dictionary.
            if (UseSmartExecuteParameterResolution == false)
            {
                var values = new Dictionary<string, object>();
                var parameterTypes = new Dictionary<string, Type>();
                for (var i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    var parameterName = "{" + i + "}";
                    values.Add(parameterName, parameter);
                    parameterTypes.Add(parameterName, parameter != null ? parameter.GetType() : typeof(object));
                }

                var delegateExpression = ExpressionCompiler.CompileWithCache<Func<IDictionary, TResult>>(this, code, parameterTypes, typeof(TResult), EvalCompilerParameterKind.Dictionary, false, false, false);
                return delegateExpression(values);
            }
            else
            {
                // Smart mode accepts only string-keyed pair sequences and anonymous objects, and
                // flattens their members into one named-value dictionary.
                object argument = null;
                int i = 0;
                var values = new Dictionary<string, object>();
                var duplicateNames = new List<string>();
                // Repeated names are collected rather than overwritten, so every clash can be
                // reported together once all arguments are read.
                Action<Dictionary<string, object>, KeyValuePair<string, object>> addPair
                    = delegate (Dictionary<string, object> dictionary, KeyValuePair<string, object> pair)
                    {
                        if (dictionary.ContainsKey(pair.Key))
                            duplicateNames.Add(pair.Key);
                        else dictionary.Add(pair.Key, pair.Value);
                    };

                for (int j = 0; j < parameters.Length; j++)
                {
                    // The do/while(false) block lets each handled case break out to i++.
                    do
                    {
                        // i and j advance together, so parameters[i] is always the j-th argument.
                        argument = parameters[i];

                        // Dictionary<string,object> and other string-keyed pair sequences
                        // contribute each pair as a variable.
                        var enumerable = argument as IEnumerable<KeyValuePair<string, object>>;
                        if (enumerable != null)
                        {
                            foreach (var pair in enumerable)
                                addPair(values, pair);

                            break;
                        }

                        var expando = argument as ExpandoObject;
                        if (expando != null)
                        {
                            foreach (var pair in (IDictionary<string, object>)expando)
                                addPair(values, pair);

                            break;
                        }

                        // Anonymous types are recognised by their compiler-generated name prefix.
                        // Null or any other type throws, naming the type.
                        if (argument == null || !argument.GetType().Name.StartsWith("<>f__AnonymousType"))
                        {
                            var argumentTypeName = argument != null ? argument.GetType().FullName : "null";
                            throw new Exception("Oops! The following type '" + argumentTypeName + "' is not yet supported for the UseSmartExecuteParameterResolution option.");
                        }

                        // Each public property becomes a variable: new { x = 1, y = 2 } adds x→1
                        // and y→2.
                        foreach (var property in argument.GetType().GetProperties())
                            addPair(values, new KeyValuePair<string, object>(property.Name, property.GetValue(argument)));

                    } while (false);

                    i++;
                }

                // For example, two arguments that both carry x lead to an exception listing 'x'.
                if (duplicateNames.Count > 0)
                    throw new Exception("Oops! Some variable names have been found more than once with the option 'UseSmartExecuteParameterResolution': '" + string.Join("; ", duplicateNames) + "'");

                // The cast selects the single-object overload, and since values is an IDictionary
                // it takes the SingleDictionary path.
                return Execute<TResult>(code, (object)values);
            }
        }

        /// <summary>
        /// Scans loadable types from every assembly in the current AppDomain; if none is in the
        /// namespace, the result stays true.
        /// </summary>
        public bool IsRegisteredUsingDirective(string name)
        {
            var result = true;

            foreach (var type in LoadableTypeCollector
                .LoadTypes(AppDomain.CurrentDomain.GetAssemblies())
                .Where(q => q.Namespace == name)
                .ToList())
            {
                result = IsRegisteredType(type);
                if (!result) break;
            }

            return result;
        }

        public bool IsRegisteredKeyword(string keyword)
        {
            return AliasKeywords.ContainsKey(keyword);
        }

        public bool IsRegisteredAutoAddMissingTypeAssembly(Assembly assembly)
        {
            return AutoAddMissingTypeAssemblies.ContainsKey(assembly);
        }

        public bool IsRegisteredAlias(string alias)
        {
            return AliasNames.ContainsKey(alias);
        }

        /// <summary>
        /// Compares against the registered target name; a null name throws when the alias exists.
        /// </summary>
        public bool IsRegisteredAlias(string alias, string name)
        {
            var result = false;
            string registeredName = null;
            if (AliasNames.TryGetValue(alias, out registeredName))
                result = name.Equals(registeredName);
            return result;
        }

        public bool IsRegisteredAssembly(Assembly assembly)
        {
            var result = true;
            // Only public types are checked. The break at the top of the loop stops once a type
            // fails.
            var types = assembly.GetTypes().Where(s=> s.IsPublic).ToArray();
            for (var i = 0; i < types.Length; i++)
            {
                if (!result == true) break;
                var type = types[i];
                result = IsRegisteredType(type);
            }
            return result;
        }

        public bool IsRegisteredExtensionMethod(Type type)
        {
            var result = true;
            // Static methods of every visibility are fetched, but only public ones are kept, so
            // the check covers public static methods.
            var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public| BindingFlags.NonPublic).Where(s => s.IsPublic).ToArray();
            for (var i = 0; i < methods.Length; i++)
            {
                if (!result) break;
                var method = methods[i];
                result = IsRegisteredExtensionMethod(method);
            }
            return result;
        }

        public bool IsRegisteredExtensionMethod(MethodInfo extensionMethod)
        {
            var result = false;
            ConcurrentDictionary<MethodInfo, byte> members;
            // Extension methods are grouped by name and then matched by their MethodInfo.
            if (AliasExtensionMethods.TryGetValue(extensionMethod.Name, out members))
                result = members.ContainsKey(extensionMethod);
            return result;
        }

        public bool IsRegisteredGlobalConstant(string name)
        {
            return AliasGlobalConstants.ContainsKey(name);
        }

        public bool IsRegisteredGlobalConstant(string name, object value)
        {
            var result = false;
            ConstantExpression registeredValue = null;
            if (AliasGlobalConstants.TryGetValue(name, out registeredValue))
                result = value.Equals(registeredValue.Value);
            return result;
        }

        public bool IsRegisteredGlobalVariable(string name)
        {
            return AliasGlobalVariables.ContainsKey(name);
        }

        public bool IsRegisteredGlobalVariable(string name, object value)
        {
            var result = false;
            object registeredValue = null;
            // Equality is tested with value.Equals, so a null value throws when the name is
            // registered.
            if (AliasGlobalVariables.TryGetValue(name, out registeredValue))
                result = value.Equals(registeredValue);
            return result;
        }

        public bool IsRegisteredLocalVariable(string name)
        {
            return AliasLocalVariables.ContainsKey(name);
        }

        public bool IsRegisteredLocalVariable(string name, object value)
        {
            var result = false;
            object registeredValue = null;
            // Same comparison as for global variables, but against the local-variable map.
            if (AliasLocalVariables.TryGetValue(name, out registeredValue))
                result = value.Equals(registeredValue);
            return result;
        }

        public bool IsRegisteredMember(Type type)
        {
            var result = true;
            var members = new List<MemberInfo>();
            // Constructors, fields, methods (including property accessors and public methods
            // inherited from object) and properties must all be registered for a true result.
            members.AddRange(type.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            members.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            members.AddRange(type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            members.AddRange(type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            foreach (var member in members)
            {
                result = IsRegisteredMember(member);
                if (!result) break;
            }

            return result;
        }

        public bool IsRegisteredMember(MemberInfo member)
        {
            var result = false;
            ConcurrentDictionary<MemberInfo, byte> members;
            // Members are grouped by name and then matched by their MemberInfo.
            if (AliasMembers.TryGetValue(member.Name, out members))
                result = members.ContainsKey(member);
            return result;
        }

        public bool IsRegisteredNamespace(Assembly assembly, string name)
        {
            var result = true;
            // Unlike the AppDomain-wide namespace check, this looks only at all types of one
            // assembly, public or not.
            var types = assembly.GetTypes().Where(q => q.Namespace == name).ToArray();
            for (var i = 0; i < types.Length; i++)
            {
                if (!result == true) break;
                var type = types[i];
                result = IsRegisteredType(type);
            }
            return result;
        }

        public bool IsRegisteredStaticField(Type type)
        {
            var result = true;
            // Only public static fields are checked.
            var fields = type.GetFields(BindingFlags.Static | BindingFlags.Public);
            for (var i = 0; i < fields.Length; i++)
            {
                if (!result) break;
                var field = fields[i];
                result = IsRegisteredStaticField(field);
            }

            return result;
        }

        public bool IsRegisteredStaticField(FieldInfo field)
        {
            var result = false;
            ConcurrentDictionary<MemberInfo, byte> members;
            // Static fields and static methods share the AliasStaticMembers map, grouped by name.
            if (AliasStaticMembers.TryGetValue(field.Name, out members))
                result = members.ContainsKey(field);
            return result;
        }

        public bool IsRegisteredStaticMember(Type type)
        {
            // The && short-circuits, so methods and properties are not checked once the fields
            // fail.
            return IsRegisteredStaticField(type) && IsRegisteredStaticMethod(type) && IsRegisteredStaticProperty(type);
        }

        public bool IsRegisteredStaticMember(MemberInfo member)
        {
            var result = false;
            // Members that are not fields, methods or properties, such as constructors or events,
            // leave the result false.
            bool field = member is FieldInfo, method = member is MethodInfo, property = member is PropertyInfo;
            if (field) result = IsRegisteredStaticField((FieldInfo)member);
            else if (method) result = IsRegisteredStaticMethod((MethodInfo)member);
            else if (property) result = IsRegisteredStaticProperty((PropertyInfo)member);

            return result;
        }

        public bool IsRegisteredStaticMethod(Type type)
        {
            var result = true;
            // Public static methods include static property accessors, so they must be registered
            // as methods too.
            var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public);
            for (var i = 0; i < methods.Length; i++)
            {
                if (!result) break;
                var method = methods[i];
                result = IsRegisteredStaticMethod(method);
            }

            return result;
        }

        public bool IsRegisteredStaticMethod(MethodInfo method)
        {
            var result = false;
            ConcurrentDictionary<MemberInfo, byte> members;
            if (AliasStaticMembers.TryGetValue(method.Name, out members))
                result = members.ContainsKey(method);
            return result;
        }
    }
}
