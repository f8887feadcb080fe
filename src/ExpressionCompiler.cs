/*
 * Compiles C# source text into a delegate of the requested type by building a LINQ expression tree
 * and calling Compile on it, with an optional per-context cache of finished delegates.
 * CompileWithCache fixes up LINQ code, builds the cache key and returns a cached delegate on a
 * hit. Otherwise it copies the EvalContext settings into a fresh ExpressionScope and hands off to
 * CompileExpression. That method declares the lambda parameters through one Internal* builder per
 * EvalCompilerParameterKind, registers global and local variables as Lazy expressions, parses,
 * compiles and stores the result. When missing-type handling is enabled, a failed compile is
 * retried with every loadable type aliased, and the types that only the retry needed are either
 * registered on the context or reported in an EvalException.
 */
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.Compiler.Shared;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
/// <summary>
/// The main compile class (static), compile methods and cache
/// </summary>
static internal class ExpressionCompiler
{
    /// <summary>
    /// Prefix marking parameter-type entries that carry a preferred dynamic type instead of a real
    /// parameter; CompileExpression strips these entries and BuildCacheKey treats them specially.
    /// </summary>
    internal const string ExpandoPrefix = CompilerManager.ZzzExpandoPrefix;

    /// <summary>
    /// Indexer property of the non-generic IDictionary, reused by every builder below to emit a
    /// dictionary[key] read inside the expression tree.
    /// </summary>
    private static readonly PropertyInfo DictionaryIndexer = typeof(IDictionary).GetProperty("Item", new Type[] { typeof(string) });

    /// <summary>
    /// Compile dynamic L-ambda
    /// ex: x => x + 10
    /// </summary>
    /// <typeparam name="TDelegate"></typeparam>
    /// <param name="parameterKind">The parameter type</param>
    /// <param name="isLinq">Specified if we compile code extra LINQ method (AsQueyrable, ToList, etc...)</param>
    /// <param name="disableDynamicResolution">Disable on the fly dynamic resolution</param>
    /// <returns>The compiled delegate</returns>
    internal static TDelegate CompileWithCache<TDelegate>(EvalContext context, string code, System.Collections.Generic.IDictionary<string, Type> parameterTypes, System.Type returnType, EvalCompilerParameterKind parameterKind, bool isBlock = false, bool isLinq = false, bool disableDynamicResolution = false)
    {
        // LINQ code that begins with a doubled dot after the positional token loses one dot, e.g.
        // "{1}..Where(x)" becomes "{1}" + ".Where(x)" = "{1}.Where(x)", since Substring(4) drops
        // exactly the four characters "{1}.".
        if (isLinq)
        {
            if (code.StartsWith("{1}.."))
            {
                code = "{1}" + code.Substring(4);
            }
        }

        // Cleared on every call so a list from an earlier compile on the same context cannot
        // linger; only the retry path below sets it again.
        context.MissingTypes = null;

        // The key is built only when caching is on and is otherwise an empty string that is never
        // looked up; it is computed after the LINQ rewrite, so both spellings share one entry.
        var cacheKey = context.UseCache ? BuildCacheKey(context, typeof(TDelegate), code, parameterTypes, parameterKind, isLinq) : "";

        if (context.UseCache)
        {
            var cacheDelegate = context.GetCachedValue(cacheKey);

            // A hit returns immediately, so the context's UsedTypes, DynamicMemberNames and
            // LastCompiled* values are left as the previous compile set them.
            if (cacheDelegate != null)
            {
                return (TDelegate)cacheDelegate;
            }
        }

        // Each compile gets its own scope with fresh UsedTypes, DynamicMemberNames and
        // GlobalVariableGuids collections, while the alias tables are the context's own objects; a
        // per-call disableDynamicResolution can only switch dynamic resolution off, never back on.
        var scope = new Z.Expressions.CodeCompiler.CSharp.ExpressionScope()
        {
            GlobalVariableGuids = new HashSet<Guid>(),
            AliasExtensionMethods = context.AliasExtensionMethods,
            AliasGlobalExpressionVariables = context.AliasGlobalExpressionVariables,
            AliasGlobalMethodVariables = context.AliasGlobalMethodVariables,
            AliasNames = context.AliasNames,
            AliasStaticMembers = context.AliasStaticMembers,
            AliasMembers = context.AliasMembers,
            AliasTypes = context.AliasTypes,
            UsedTypes = new HashSet<Type>(),
            BindingFlags = context.BindingFlags,
            DynamicMemberNames = new List<string>(),
            ForceObjectAsDynamic = context.ForceObjectAsDynamic,
            ForceIncludeInstanceMethodFromParameter = context.ForceIncludeInstanceMethodFromParameter,
            MaxLoopIteration = context.MaxLoopIteration,
            IncludeMemberFromAllParameters = context.IncludeMemberFromAllParameters,
            OriginalCode = code,
            UseCaretForExponent = context.UseCaretForExponent,
            UseTypeBeforeDynamic = context.UseTypeBeforeDynamic,
            AllowAddSubtractOperatorToCollection = context.AllowAddSubtractOperatorToCollection,
            DisableDynamicResolution = context.DisableDynamicResolution || disableDynamicResolution,
            SafeMode = context.SafeMode,
            VariableFactory = context.VariableFactory,
            IsLinq = isLinq,
            UseSmartTypeResolution = context.UseSmartTypeResolution,
            DefaultNumberType = (Z.Expressions.CodeCompiler.CSharp.DefaultNumberType)context.DefaultNumberType,
            TemporaryMethodTest = context.InternalAddMethods,
            DynamicGetMemberMissingValueFactory = context.DynamicGetMemberMissingValueFactory,
            DisableConstantFolding = context.DisableConstantFolding
        };

        // Either option turns on a first attempt with the normal aliases, followed by a retry with
        // every loadable type when that attempt throws any exception.
        if (context.RetryAndThrowMissingTypes || context.AutoAddMissingTypes)
        {
            try
            {
                // The first attempt passes the real cache key, so a success here is cached exactly
                // like the plain path below.
                var compiled = CompileExpression<TDelegate>(context, code, parameterTypes, returnType, parameterKind, scope, cacheKey, isBlock, isLinq);

                context.UsedTypes = scope.UsedTypes.ToList();

                return compiled;
            }
            catch
            {
                // The types the failed attempt already resolved are kept so the retry can tell
                // which types only the widened alias table supplied.
                HashSet<Type> previousUsedTypes = scope.UsedTypes;

                // Unlike the first scope, AliasTypes here is a copy of the context's table, so the
                // thousands of types added below stay out of the context's own aliases.
                scope = new Z.Expressions.CodeCompiler.CSharp.ExpressionScope()
                {
                    GlobalVariableGuids = new HashSet<Guid>(),
                    AliasExtensionMethods = context.AliasExtensionMethods,
                    AliasGlobalExpressionVariables = context.AliasGlobalExpressionVariables,
                    AliasGlobalMethodVariables = context.AliasGlobalMethodVariables,
                    AliasNames = context.AliasNames,
                    AliasStaticMembers = context.AliasStaticMembers,
                    AliasMembers = context.AliasMembers,
                    AliasTypes = new ConcurrentDictionary<string, Type>(context.AliasTypes),
                    UsedTypes = new HashSet<Type>(),
                    BindingFlags = context.BindingFlags,
                    DynamicMemberNames = new List<string>(),
                    ForceObjectAsDynamic = context.ForceObjectAsDynamic,
                    ForceIncludeInstanceMethodFromParameter = context.ForceIncludeInstanceMethodFromParameter,
                    MaxLoopIteration = context.MaxLoopIteration,
                    IncludeMemberFromAllParameters = context.IncludeMemberFromAllParameters,
                    OriginalCode = code,
                    UseCaretForExponent = context.UseCaretForExponent,
                    UseTypeBeforeDynamic = context.UseTypeBeforeDynamic,
                    AllowAddSubtractOperatorToCollection = context.AllowAddSubtractOperatorToCollection,
                    DisableDynamicResolution = context.DisableDynamicResolution || disableDynamicResolution,
                    SafeMode = context.SafeMode,
                    VariableFactory = context.VariableFactory,
                    IsLinq = isLinq,
                    UseSmartTypeResolution = context.UseSmartTypeResolution,
                    DefaultNumberType = (Z.Expressions.CodeCompiler.CSharp.DefaultNumberType)context.DefaultNumberType,
                    TemporaryMethodTest = context.InternalAddMethods,
                    DynamicGetMemberMissingValueFactory = context.DynamicGetMemberMissingValueFactory,
                    DisableConstantFolding = context.DisableConstantFolding
                };

                // Assemblies registered for auto-adding are scanned when there are any; an empty
                // registration falls back to every assembly loaded in the current AppDomain.
                ICollection<Assembly> assemblies = context.AutoAddMissingTypeAssemblies.Values;

                if (assemblies.Count == 0)
                    assemblies = AppDomain.CurrentDomain.GetAssemblies();

                List<Type> allUsableTypes = LoadableTypeCollector.LoadTypes(assemblies);

                // Drops a few types by name, every type whose short name is "List", and everything
                // in System.Dynamic.Utils.CollectionExtensions; a type whose Name starts with
                // "Func`" is kept only if its full name starts with "System.Func`".
                var usableTypes = allUsableTypes.Where(t => t.FullName != "System.Deployment.Application.Manifest.File" && t.FullName != "System.Net.WebRequestMethods+File" && t.Name != "List" && t.FullName.StartsWith("System.Dynamic.Utils.CollectionExtensions") == false && (t.Name.StartsWith("Func`") == false || t.FullName.StartsWith("System.Func`"))).ToArray();

                for (int i = 0; i < usableTypes.Length; i++)
                {
                    var type = usableTypes[i];
                    if (type != null)
                    {
                        // Each type is aliased under both its short and full name; AddOrUpdate
                        // lets later types win, so with two types named Foo in different
                        // namespaces "Foo" maps to whichever comes last in the array, while both
                        // full names stay distinct.
                        scope.AliasTypes.AddOrUpdate(type.Name, type, (s, t) => type);
                        scope.AliasTypes.AddOrUpdate(type.FullName, type, (s, t) => type);
                    }
                }

                // The retry passes an empty cache key instead of cacheKey.
                var compiled = CompileExpression<TDelegate>(context, code, parameterTypes, returnType, parameterKind, scope, "", isBlock, isLinq);

                context.UsedTypes = scope.UsedTypes.ToList();

                List<Type> missingTypes = new List<Type>();

                if (scope.UsedTypes.Count > 0)
                {
                    // Missing types are those the retry used that the failed attempt did not, e.g.
                    // first attempt used {Int32}, retry used {Int32, Foo}, giving {Foo}.
                    missingTypes = scope.UsedTypes.Where(t => previousUsedTypes.All(otherType => otherType != t)).ToList();

                    // Types the context already aliases are not counted as missing even if only
                    // the retry resolved them.
                    if (context.AliasTypes != null)
                        missingTypes = missingTypes.Where(t => context.AliasTypes.Values.All(otherType => otherType != t)).ToList();

                    if (missingTypes != null && missingTypes.Count != 0)
                    {
                        context.MissingTypes = missingTypes;
                    }

                    // With AutoAddMissingTypes the new types are registered on the context and the
                    // retry's delegate is returned; in RetryAndThrowMissingTypes mode control
                    // falls through to the throw even though the retry compiled.
                    if (context.AutoAddMissingTypes)
                    {
                        context.RegisterType(missingTypes.ToArray());

                        return compiled;
                    }
                }

                // Types without a FullName, such as generic parameters, are listed by namespace;
                // when UsedTypes was empty the message carries an empty list.
                throw new EvalException("The following missing types was found during the compilation: " + Environment.NewLine + string.Join(Environment.NewLine, missingTypes.Select(type => type.FullName ?? type.Namespace)));
            }
        }

        // Plain path used when neither missing-type option is set; exceptions propagate unchanged.
        var compiledDelegate = CompileExpression<TDelegate>(context, code, parameterTypes, returnType, parameterKind, scope, cacheKey, isBlock, isLinq);

        context.UsedTypes = scope.UsedTypes.ToList();

        return compiledDelegate;
    }

    /// <summary>
    /// Builds the expression tree for code against the prepared scope, compiles it into TDelegate
    /// and caches it under cacheKey when caching is on. Parameters are declared first, then global
    /// constants and variable dictionaries, and only then is the text parsed, because parsing
    /// resolves names through what the scope already holds. LastCompiledExpression and
    /// LastCompiledParameterExpressions are set before Compile, so they reflect this attempt even
    /// when Compile throws.
    /// </summary>
    internal static TDelegate CompileExpression<TDelegate>(EvalContext context, string code, System.Collections.Generic.IDictionary<string, Type> parameterTypes, System.Type returnType, EvalCompilerParameterKind parameterKind, ExpressionScope scope, string cacheKey, bool isBlock = false, bool isLinq = false)
    {
        // Maps a name as it appears in the rewritten code back to the real dictionary key; the
        // lazy readers look each name up here before indexing a dictionary.
        Dictionary<string, string> aliasNames = new Dictionary<string, string>();

        Z.Expressions.CodeAnalysis.CSharp.SyntaxParserOptions options = new SyntaxParserOptions()
        {
            ForceCharAsString = context.ForceCharAsString,
            UseEqualsAssignmentAsEqualsOperator = context.UseEqualsAssignmentAsEqualsOperator,
            AliasKeywords = context.AliasKeywords,
            AliasTypes = context.AliasTypes,
            UseCaretForExponent = context.UseCaretForExponent,
        };

        // May rewrite code and fill aliasNames for parameter names that are not valid identifiers;
        // when this step is disabled, every dictionary read uses the parameter name as written.
        if (context.DisableAutoReplaceDictionaryKey == false)
        {
            VariableNameHelper.ResolveInvalidVariableName(parameterTypes, ref code, ref aliasNames, options);
        }

        if (parameterTypes != null)
        {
            // Prefixed entries are collected with ToList first because removing from
            // parameterTypes while enumerating the Where query would fail; note that the caller's
            // dictionary itself loses these entries.
            var values = parameterTypes.Where(i => i.Key.StartsWith(ExpandoPrefix, StringComparison.Ordinal)).ToList();
            if (values.Count > 0)
            {
                values.ForEach(value => parameterTypes.Remove(value.Key));
                // The entry is re-filed under the name without the prefix, e.g. ExpandoPrefix +
                // "x" gives DynamicPreferedType["x"], and it never becomes a lambda parameter
                // since it is removed before parameters are built.
                values.ForEach(value => scope.DynamicPreferedType[value.Key.Substring(ExpandoPrefix.Length)] = value.Value);
            }
        }

        // Receives typeof(TDelegate) as its returnType argument, so the delegate type and its
        // generic arguments are registered alongside the parameter types.
        RegisterParameterTypes(scope, typeof(TDelegate), parameterTypes);

        // Returns null when parameterTypes is null; the chosen kind decides both the lambda's
        // parameter list and how each name is read in the body.
        List<ParameterExpression> parameterExpressions = GetParameterExpressions(scope, parameterKind, parameterTypes, aliasNames, isBlock);

        if (context.AliasGlobalConstants.Count > 0)
        {
            // Copied into a new dictionary so the scope works on its own table rather than the
            // context's.
            scope.Constants = new Dictionary<string, ConstantExpression>(context.AliasGlobalConstants);
        }

        if (context.AliasGlobalVariables.Count > 0)
        {
            // One IDictionary variable is assigned the context's dictionary object as a constant
            // at the start of the body; each name below is read from it by key.
            ParameterExpression localVariable = scope.CreateVariable(typeof(IDictionary));
            scope.Expressions.Add(Expression.Assign(localVariable, Expression.Constant(context.AliasGlobalVariables)));
            foreach (KeyValuePair<string, object> variable in context.AliasGlobalVariables)
            {
                // The converted type is fixed at compile time from the value held now, e.g. 5
                // gives Int32 and null gives object, so the full cache key records each value's
                // type and hash code.
                Type variableType = variable.Value != null ? variable.Value.GetType() : typeof(object);
                scope.CreateLazyVariable(variable.Key, new Lazy<Expression>(() =>
                {
                    // The Lazy factory runs only when the scope asks for this name's value, and
                    // the read is converted whenever the indexer's type differs from the captured
                    // variableType.
                    Expression result = Expression.Property(localVariable, DictionaryIndexer, Expression.Constant(variable.Key));
                    return result.Type != variableType ? Expression.Convert(result, variableType) : result;
                }));
            }
        }

        if (context.AliasLocalVariables.Count > 0)
        {
            // Same shape as global variables, except that each read is copied into a named
            // variable by a statement appended after the dictionary assignment, and the variable
            // itself is returned.
            ParameterExpression localVariable = scope.CreateVariable(typeof(IDictionary));
            scope.Expressions.Add(Expression.Assign(localVariable, Expression.Constant(context.AliasLocalVariables)));
            foreach (KeyValuePair<string, object> variable in context.AliasLocalVariables)
            {
                Type variableType = variable.Value != null ? variable.Value.GetType() : typeof(object);
                scope.CreateLazyVariable(variable.Key, new Lazy<Expression>(() =>
                {
                    ParameterExpression variableResult = scope.CreateVariable(variableType, variable.Key);
                    Expression result = Expression.Property(localVariable, DictionaryIndexer, Expression.Constant(variable.Key));
                    result = result.Type != variableType ? Expression.Assign(variableResult, Expression.Convert(result, variableType)) : Expression.Assign(variableResult, result);
                    scope.Expressions.Add(Expression.Assign(variableResult, result));
                    return variableResult;
                }));
            }
        }

        if (context.AliasDictionaryGlobalVariables.Count > 0)
        {
            // Each dictionary is tied to one variable named by its Guid in braces; the dictionary
            // constant is assigned to it only when the first of its keys is used.
            foreach (KeyValuePair<Guid, Dictionary<string, object>> variable in context.AliasDictionaryGlobalVariables)
            {
                ParameterExpression localVariable = scope.CreateVariable(typeof(IDictionary), "{" + variable.Key + "}");

                if (variable.Value != null)
                {
                    // The value type falls back to the dictionary's second generic argument, e.g.
                    // Dictionary<string, object> gives object, and to object when the runtime type
                    // does not have exactly two.
                    Type[] genericArguments = variable.Value.GetType().GetGenericArguments();
                    Type returnTypeFromDictionary = genericArguments.Length == 2 ? genericArguments[1] : typeof(object);

                    foreach (KeyValuePair<string, object> dictionary in variable.Value)
                    {
                        scope.CreateLazyVariable(dictionary.Key, new Lazy<Expression>(() =>
                        {
                            // GlobalVariableGuids makes the assignment run once per dictionary
                            // even when several of its keys are read.
                            if (scope.GlobalVariableGuids.Contains(variable.Key) == false)
                            {
                                scope.GlobalVariableGuids.Add(variable.Key);
                                scope.Expressions.Add(Expression.Assign(localVariable, Expression.Constant(variable.Value)));
                            }

                            // The code may refer to a rewritten name while the dictionary holds
                            // the original key, so the real key is used for the lookup.
                            string key = aliasNames.TryGetValue(dictionary.Key, out string realKey) ? realKey : dictionary.Key;
                            Expression result = Expression.Property(localVariable, DictionaryIndexer, Expression.Constant(key));
                            // A non-null entry converts to its current runtime type; a null entry
                            // uses the dictionary's value type.
                            Type valueType = dictionary.Value != null ? dictionary.Value.GetType() : returnTypeFromDictionary;
                            return result.Type != valueType ? Expression.Convert(result, valueType) : result;
                        }));
                    }
                }
            }
        }

        TDelegate compiledDelegate;

        try
        {
            // Parsing uses options carrying the context's keyword and type aliases, while
            // ExpressionParser resolves names through the scope built above and targets
            // returnType.
            Z.Expressions.CodeAnalysis.SyntaxNode node = SyntaxParser.ParseText(options, code);
            Expression expression = ExpressionParser.ParseSyntax(scope, node, returnType);
            context.LastCompiledExpression = expression;
            context.LastCompiledParameterExpressions = parameterExpressions;
            compiledDelegate = Expression.Lambda<TDelegate>(expression, parameterExpressions).Compile();
        }
        catch (EvalException evalException)
        {
            // Both texts are attached because code may differ from the caller's text after the
            // LINQ rewrite and variable-name replacement; exceptions other than EvalException pass
            // through unchanged.
            evalException.OriginalCode = scope.OriginalCode;
            evalException.ParsedCode = code;
            throw;
        }

        // Names the parser resolved dynamically are exposed on the context only after a successful
        // compile.
        context.DynamicMemberNames = scope.DynamicMemberNames;

        if (context.UseCache)
        {
            // Stores under whichever key the caller passed, including the empty key from the retry
            // path.
            context.SetCachedValue(cacheKey, compiledDelegate);
        }

        return compiledDelegate;
    }

    /// <summary>
    /// Registers the delegate type, every parameter type and their generic arguments as compile
    /// types, skipping any type whose full name is already aliased; in SafeMode nothing is
    /// registered.
    /// </summary>
    private static void RegisterParameterTypes(ExpressionScope scope, Type returnType, IDictionary<string, Type> parameterTypes)
    {
        if (scope.SafeMode == false)
        {
            if (scope.AliasTypes.ContainsKey(returnType.FullName) == false)
            {
                scope.RegisterCompileType(returnType);
                RegisterGenericArguments(scope, returnType, 0);
            }

            if (parameterTypes != null)
                foreach (var item in parameterTypes)
                {
                    // Entries with a null type are skipped.
                    if (item.Value != null)
                    {
                        if (scope.AliasTypes.ContainsKey(item.Value.FullName) == false)
                        {
                            scope.RegisterCompileType(item.Value);
                            RegisterGenericArguments(scope, item.Value, 0);
                        }
                    }
                }
        }
    }

    /// <summary>
    /// Walks a generic type's arguments recursively, e.g. Func&lt;List&lt;int&gt;, string&gt;
    /// registers List&lt;int&gt; and String at depth 0, then Int32 at depth 1; an already aliased
    /// argument is not descended into, and recursion stops after depth 10.
    /// </summary>
    private static void RegisterGenericArguments(ExpressionScope scope, Type type, int depth)
    {
        const int maxDepth = 10;

        if (depth > maxDepth)
            return;

        if (type.IsGenericType)
        {
            Type[] genericArguments = type.GetGenericArguments();

            for (int index = 0; index < genericArguments.Length; index++)
            {
                Type genericArgument = genericArguments[index];
                if (scope.AliasTypes.ContainsKey(genericArgument.FullName) == false)
                {
                    scope.RegisterCompileType(genericArgument);
                    RegisterGenericArguments(scope, genericArgument, depth + 1);
                }
            }
        }
    }

    internal static string BuildCacheKey(EvalContext context, System.Type returnType, string code, System.Collections.Generic.IDictionary<string, Type> parameterTypes, EvalCompilerParameterKind parameterKind, bool isLinq)
    {
        // A key counts when it is null, starts with "{" like positional keys "{0}", or occurs
        // anywhere in code as a substring; e.g. for code "abc + 1" the key "a" counts, while "y"
        // does not.
        bool IsKeyRelevant(string key)
        {
            if (key == null || key.StartsWith("{") || code.Contains(key))
            {
                return true;
            }

            // For prefixed preferred-type keys only the text after the find marker is searched for
            // in code.
            if (key.StartsWith(ExpandoPrefix) && key.Contains(ExpressionScope.PreferedTypePrefixForFind))
            {
                return code.Contains(key.Substring(key.IndexOf(ExpressionScope.PreferedTypePrefixForFind) + ExpressionScope.PreferedTypePrefixForFind.Length));
            }

            return false;
        }

        string cacheKey;

        // The full key includes every entry. The short key differs: it leaves out parameterKind
        // and filters entries through IsKeyRelevant.
        if (context.UseShortCacheKey == false)
        {
            // Every dictionary is ordered by key so enumeration order cannot change the key, and
            // each value contributes its text, type name and hash code; the alias-member tables
            // contribute only their counts, and delegate factories contribute their method
            // signatures.
            cacheKey = context.CacheKeyPrefix + ";" + code + ";" + returnType.FullName + ";"
                       + (parameterTypes != null ? string.Join(";", parameterTypes.OrderBy(i => i.Key).Select(i => i.Value.FullName)) : "")
                       + ";parameterKind:" + parameterKind
                       + (context.AliasGlobalConstants.Count != 0 ? ";" + string.Join(";", context.AliasGlobalConstants.OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value?.Value == null ? "null" : i.Value.Value + ":" + i.Value.Value.GetType().FullName + ":" + i.Value.Value.GetHashCode()))) : "")
                       + (context.AliasGlobalVariables.Count != 0 ? ";" + string.Join(";", context.AliasGlobalVariables.OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value == null ? "null" : i.Value + ":" + i.Value.GetType().FullName + ":" + i.Value.GetHashCode()))) : "")
                       + (context.AliasDictionaryGlobalVariables.Count != 0 ? ";" + string.Join(";", context.AliasDictionaryGlobalVariables.OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value == null ? "null" : i.Value + ":" + i.Value.GetType().FullName + ":" + i.Value.GetHashCode()))) : "")
                       + (context.AliasLocalVariables.Count != 0 ? ";" + string.Join(";", context.AliasLocalVariables.OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value == null ? "null" : i.Value + ":" + i.Value.GetType().FullName + ":" + i.Value.GetHashCode()))) : "")
                       + (context.AutoAddMissingTypeAssemblies.Count != 0 ? ";" + string.Join(";", context.AutoAddMissingTypeAssemblies.OrderBy(i => i.Key.FullName).Select(i => i.Key.FullName)) : "")
                       + (context.AliasKeywords.Count != 0 ? ";" + string.Join(";", context.AliasKeywords.OrderBy(i => i.Key).Select(i => i.Value + ";" + i.Key)) : "")
                       + ";DefaultNumberType:" + context.DefaultNumberType + ";AliasStaticMembers:" + context.AliasStaticMembers.Count + ";AliasExtensionMethods:" + context.AliasExtensionMethods.Count + ";AliasTypes:" + context.AliasTypes.Count + (context.MaxLoopIteration == null ? "" : ";MaxLoopIteration:" + context.MaxLoopIteration) + ";UseTypeBeforeDynamic:" + context.UseTypeBeforeDynamic + ";DisableDynamicResolution:" + context.DisableDynamicResolution + ";UseSmartTypeResolution:" + context.UseSmartTypeResolution + ";BindingFlags:" + (int)context.BindingFlags +
                       ";IncludeMemberFromAllParameters:" + context.IncludeMemberFromAllParameters +

                       ";AllowAddSubtractOperatorToCollection:" + context.AllowAddSubtractOperatorToCollection +

                       ";SafeMode:" + context.SafeMode + (context.DynamicGetMemberMissingValueFactory == null ? "" : (context.DynamicGetMemberMissingValueFactory.Method == null ? "" : ";" + context.DynamicGetMemberMissingValueFactory.Method.ToString())) + (context.VariableFactory == null ? "" : (context.VariableFactory.Method == null ? "" : ";" + context.VariableFactory.Method.ToString())) + ";UseCaretForExponent:" + context.UseCaretForExponent + ";ForceObjectAsDynamic:" + context.ForceObjectAsDynamic +

                       ";ForceIncludeInstanceMethodFromParameter:" + context.ForceIncludeInstanceMethodFromParameter +

                       ";ForceCharAsString:" + context.ForceCharAsString + ";UseEqualsAssignmentAsEqualsOperator:" + context.UseEqualsAssignmentAsEqualsOperator +

                       ";isLinq:" + isLinq +

                       ";AliasGlobalExpressionVariables:" + context.AliasGlobalExpressionVariables.Count + ";AliasGlobalMethodVariables:" + context.AliasGlobalMethodVariables.Count + ";AliasNames:" + context.AliasNames.Count + ";AliasMembers:" + context.AliasMembers.Count + ";DisableConstantFolding:" + context.DisableConstantFolding;
        }
        else
        {
            // Parameter types, global constants, global and local variables and keywords are
            // filtered through IsKeyRelevant, e.g. types {x:Int32, y:String} with code "x+1"
            // contribute only the Int32 name; dictionary global variables and assemblies are
            // included in full.
            cacheKey = context.CacheKeyPrefix + ";" + code + ";" + returnType.FullName + ";"
                       + (parameterTypes != null ? string.Join(";", parameterTypes.Where(i => IsKeyRelevant(i.Key)).OrderBy(i => i.Key).Select(i => i.Value.FullName)) : "")
                       + (context.AliasGlobalConstants.Count != 0 ? ";" + string.Join(";", context.AliasGlobalConstants.Where(i => IsKeyRelevant(i.Key)).OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value?.Value == null ? "null" : i.Value.Value + ":" + i.Value.Value.GetType().FullName + ":" + i.Value.Value.GetHashCode()))) : "")
                       + (context.AliasGlobalVariables.Count != 0 ? ";" + string.Join(";", context.AliasGlobalVariables.Where(i => IsKeyRelevant(i.Key)).OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value == null ? "null" : i.Value + ":" + i.Value.GetType().FullName + ":" + i.Value.GetHashCode()))) : "")
                       + (context.AliasDictionaryGlobalVariables.Count != 0 ? ";" + string.Join(";", context.AliasDictionaryGlobalVariables.OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value == null ? "null" : i.Value + ":" + i.Value.GetType().FullName + ":" + i.Value.GetHashCode()))) : "")
                       + (context.AliasLocalVariables.Count != 0 ? ";" + string.Join(";", context.AliasLocalVariables.Where(i => IsKeyRelevant(i.Key)).OrderBy(i => i.Key).Select(i => i.Key + ":" + (i.Value == null ? "null" : i.Value + ":" + i.Value.GetType().FullName + ":" + i.Value.GetHashCode()))) : "")
                       + (context.AutoAddMissingTypeAssemblies.Count != 0 ? ";" + string.Join(";", context.AutoAddMissingTypeAssemblies.OrderBy(i => i.Key.FullName).Select(i => i.Key.FullName)) : "")
                       + (context.AliasKeywords.Count != 0 ? ";" + string.Join(";", context.AliasKeywords.Where(i => IsKeyRelevant(i.Key)).OrderBy(i => i.Key).Select(i => i.Value + ";" + i.Key)) : "")
                       + ";DefaultNumberType:" + context.DefaultNumberType + ";AliasStaticMembers:" + context.AliasStaticMembers.Count + ";AliasExtensionMethods:" + context.AliasExtensionMethods.Count + ";AliasTypes:" + context.AliasTypes.Count + (context.MaxLoopIteration == null ? "" : ";MaxLoopIteration:" + context.MaxLoopIteration) + ";UseTypeBeforeDynamic:" + context.UseTypeBeforeDynamic + ";DisableDynamicResolution:" + context.DisableDynamicResolution + ";UseSmartTypeResolution:" + context.UseSmartTypeResolution + ";BindingFlags:" + (int)context.BindingFlags +
                       ";IncludeMemberFromAllParameters:" + context.IncludeMemberFromAllParameters +

                       ";AllowAddSubtractOperatorToCollection:" + context.AllowAddSubtractOperatorToCollection +

                       ";SafeMode:" + context.SafeMode + (context.DynamicGetMemberMissingValueFactory == null ? "" : (context.DynamicGetMemberMissingValueFactory.Method == null ? "" : ";" + context.DynamicGetMemberMissingValueFactory.Method.ToString())) + (context.VariableFactory == null ? "" : (context.VariableFactory.Method == null ? "" : ";" + context.VariableFactory.Method.ToString())) + ";UseCaretForExponent:" + context.UseCaretForExponent + ";ForceObjectAsDynamic:" + context.ForceObjectAsDynamic +

                       ";ForceCharAsString:" + context.ForceCharAsString + ";UseEqualsAssignmentAsEqualsOperator:" + context.UseEqualsAssignmentAsEqualsOperator +

                       ";ForceIncludeInstanceMethodFromParameter:" + context.ForceIncludeInstanceMethodFromParameter +

                       ";isLinq:" + isLinq +

                       ";AliasGlobalExpressionVariables:" + context.AliasGlobalExpressionVariables.Count + ";AliasGlobalMethodVariables:" + context.AliasGlobalMethodVariables.Count + ";AliasNames:" + context.AliasNames.Count + ";AliasMembers:" + context.AliasMembers.Count + ";DisableConstantFolding:" + context.DisableConstantFolding;
        }

        return cacheKey;
    }

    /// <summary>
    /// Collects each type's public instance and static non-indexer property and field names into
    /// Item2 and its method names into Item3, then removes every name found in more than one type,
    /// compared without case. For A{Id, Name} and B{id, Price} the result is A:{Name} and
    /// B:{Price}. A list with a repeated type returns null, and InternalUntyped then resolves no
    /// members.
    /// </summary>
    private static List<Tuple<Type, HashSet<string>, HashSet<string>>> InternalGetMemberFromTypes(List<Type> allTypes)
    {
        int distinctTypeCount = allTypes.Distinct().Count();
        int typeCount = allTypes.Count;

        if (distinctTypeCount != typeCount)
        {
            return null;
        }

        List<Tuple<Type, HashSet<string>, HashSet<string>>> categorizedTypeMembers = new List<Tuple<Type, HashSet<string>, HashSet<string>>>();

        // Names to strip are gathered across all types first and removed only afterwards, so
        // removal cannot change what a later type is compared against.
        HashSet<string> ignorePropertyList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> ignoreMethodList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Type t in allTypes)
        {
            HashSet<string> propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> methodNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Indexers are left out because they cannot be used as plain member names.
            PropertyInfo[] properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy).Where(p => p.GetIndexParameters().Count() == 0).ToArray();

            FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            MethodInfo[] methods = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);

            foreach (string property in properties.Select(p => p.Name))
            {
                if (!propertyNames.Contains(property))
                {
                    propertyNames.Add(property);
                }
            }

            // Fields share the property set, so a field in one type and a property with the same
            // name in another count as a collision.
            foreach (string field in fields.Select(p => p.Name))
            {
                if (!propertyNames.Contains(field))
                {
                    propertyNames.Add(field);
                }
            }

            foreach (string method in methods.Select(p => p.Name).Distinct())
            {
                if (!methodNames.Contains(method))
                {
                    methodNames.Add(method);
                }
            }

            categorizedTypeMembers.Add(new Tuple<Type, HashSet<string>, HashSet<string>>(t, propertyNames, methodNames));
        }

        foreach (Type t in allTypes)
        {
            HashSet<string> checkProperties = categorizedTypeMembers.Single(item => item.Item1 == t).Item2;
            // Compared against the union of every other type's properties; a name shared by any
            // two types ends up in the ignore list once.
            List<string> fromOtherProperties = categorizedTypeMembers.Where(item => item.Item1 != t).SelectMany(item => item.Item2).Distinct().ToList();

            foreach (string checkProperty in checkProperties)
            {
                if (!ignorePropertyList.Contains(checkProperty))
                {
                    // The comparer makes "Id" and "id" match across types.
                    if (fromOtherProperties.Contains(checkProperty, StringComparer.OrdinalIgnoreCase))
                    {
                        ignorePropertyList.Add(checkProperty);
                    }
                }
            }

            HashSet<string> checkMethods = categorizedTypeMembers.Single(item => item.Item1 == t).Item3;
            List<string> fromOtherMethods = categorizedTypeMembers.Where(item => item.Item1 != t).SelectMany(item => item.Item3).Distinct().ToList();

            foreach (string checkMethod in checkMethods)
            {
                if (!ignoreMethodList.Contains(checkMethod))
                {
                    if (fromOtherMethods.Contains(checkMethod, StringComparer.OrdinalIgnoreCase))
                    {
                        ignoreMethodList.Add(checkMethod);
                    }
                }
            }
        }

        // Shared property and field names leave the property sets in Item2; shared method names
        // leave the method sets in Item3.
        foreach (Tuple<Type, HashSet<string>, HashSet<string>> item in categorizedTypeMembers)
        {
            // Each collected name is removed from every type's sets, including the types where it
            // was first seen.
            foreach (string property in ignorePropertyList)
            {
                item.Item2.Remove(property);
            }

            foreach (string method in ignoreMethodList)
            {
                item.Item3.Remove(method);
            }
        }

        return categorizedTypeMembers;
    }

    private static void InternalResolveTypeMember(ExpressionScope scope, IDictionary<string, Type> typesToCheck, string identifier, Type identifierType, HashSet<string> ignorePropertyList = null, List<Tuple<Type, HashSet<string>, HashSet<string>>> staticRegisteredTypes = null)
    {
        // Member resolution is forwarded to the scope's ResolzeLazyMember with the identifier, its
        // type and either the ignore set or the per-type member table.
        ExpressionScope.ResolzeLazyMember(scope, identifier, identifierType, ignorePropertyList, staticRegisteredTypes);
    }

    internal static void ResolveDynamicParameter(ExpressionScope scope, string key, Type type)
    {
        // Forwarded to the scope, which records the parameter under this key and type.
        scope.ResolveParameterDynamicCount(key, type);
    }

    private static List<ParameterExpression> GetParameterExpressions(ExpressionScope scope, EvalCompilerParameterKind parameterKind, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames, bool hasBlock = false)
    {
        // Null rather than an empty list when there are no parameter types.
        if (parameterTypes == null)
        {
            return null;
        }

        List<ParameterExpression> parameterExpressions;

        switch (parameterKind)
        {
            case EvalCompilerParameterKind.Dictionary:
            case EvalCompilerParameterKind.DictionarySmart:
                parameterExpressions = InternalDictionary(scope, parameterTypes, aliasNames, parameterKind);

                break;
            case EvalCompilerParameterKind.Enumerable:
                parameterExpressions = InternalEnumerable(scope, parameterTypes, aliasNames);

                break;
            case EvalCompilerParameterKind.SingleDictionary:
                parameterExpressions = InternalSingleDictionary(scope, parameterTypes, aliasNames, hasBlock);

                break;
            case EvalCompilerParameterKind.Typed:
                parameterExpressions = InternalTyped(scope, parameterTypes, aliasNames);

                break;
            case EvalCompilerParameterKind.Untyped:
                parameterExpressions = InternalUntyped(scope, parameterTypes, aliasNames, hasBlock);

                break;
            case EvalCompilerParameterKind.Linq:
                parameterExpressions = InternalLinq(scope, parameterTypes, aliasNames);

                break;
            default:
                // An unlisted kind produces a lambda with no parameters, so no name from
                // parameterTypes is bound.
                parameterExpressions = new List<ParameterExpression>();

                break;
        }

        return parameterExpressions;
    }

    /// <summary>
    /// Builds the single IDictionary parameter of the Dictionary kinds. Dictionary copies each used
    /// name into a typed variable by a statement appended to the body, while DictionarySmart
    /// returns the converted read inline and names its parameter with a fresh Guid. With
    /// IncludeMemberFromAllParameters, members of every distinct non-dynamic object-kind parameter
    /// type are also resolved.
    /// </summary>
    private static List<ParameterExpression> InternalDictionary(ExpressionScope scope, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames, EvalCompilerParameterKind parameterKind)
    {
        List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();
        if (parameterKind == EvalCompilerParameterKind.Dictionary)
        {
            ParameterExpression parameter = scope.CreateParameter(typeof(IDictionary));

            parameterExpressions.Add(parameter);

            foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
            {
                scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
                {
                    // The real key from aliasNames is used both for the lookup and as the
                    // variable's name.
                    string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;
                    ParameterExpression localVariable = scope.CreateVariable(parameterType.Value, key);
                    Expression valueExpression = Expression.Property(parameter, DictionaryIndexer, Expression.Constant(key));
                    valueExpression = valueExpression.Type != parameterType.Value ? Expression.Assign(localVariable, Expression.Convert(valueExpression, parameterType.Value)) : Expression.Assign(localVariable, valueExpression);
                    scope.Expressions.Add(Expression.Assign(localVariable, valueExpression));
                    return localVariable;
                }));
            }
        }
        else
        {
            ParameterExpression parameter = scope.CreateParameter(typeof(IDictionary), Guid.NewGuid().ToString());

            parameterExpressions.Add(parameter);

            foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
            {
                scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
                {
                    string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;
                    Expression valueExpression = Expression.Property(parameter, DictionaryIndexer, Expression.Constant(key));
                    return valueExpression.Type != parameterType.Value ? Expression.Convert(valueExpression, parameterType.Value) : valueExpression;
                }));
            }
        }

        if (scope.IncludeMemberFromAllParameters)
        {
            HashSet<string> hashIgnorePropertyNames = new HashSet<string>();
            List<Type> types = new List<Type>();

            if (parameterTypes.Count > 0)
            {
                foreach (KeyValuePair<string, Type> item in parameterTypes)
                {
                    Type type = item.Value;
                    // Dynamic objects are skipped, and only TypeCode.Object types are resolved, so
                    // Int32, String and other primitives are not; a second parameter of an already
                    // seen type is not resolved again.
                    if (InterfaceAndTypeCodeExtensions.GetImplementedInterfaces(type).Contains(typeof(IDynamicMetaObjectProvider)) == false)
                    {
                        if ((!types.Contains(type)))
                        {
                            types.Add(type);

                            if (InterfaceAndTypeCodeExtensions.GetTypeCodeOf(type) == TypeCode.Object)
                            {
                                InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value, hashIgnorePropertyNames);
                            }
                        }
                    }
                }
            }
        }

        return parameterExpressions;
    }

    /// <summary>
    /// Takes one IEnumerable parameter and, at the start of the body, converts it into a positional
    /// dictionary through ResolveToParameterDictionary; each name then reads from that dictionary
    /// by key. Because the keys are "{0}", "{1}" and so on, only names of that form find a value.
    /// </summary>
    private static List<ParameterExpression> InternalEnumerable(ExpressionScope scope, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames)
    {
        List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();
        ParameterExpression parameter = scope.CreateParameter(typeof(IEnumerable));
        ParameterExpression localVariable = null;
        MethodCallExpression valueExpression = null;

        parameterExpressions.Add(parameter);
        localVariable = scope.CreateVariable(typeof(Dictionary<string, object>));
        // The helper is found by name and binding flags through reflection, so renaming it or
        // changing its visibility breaks this lookup.
        valueExpression = Expression.Call(typeof(ExpressionCompiler).GetMethod("ResolveToParameterDictionary", BindingFlags.NonPublic | BindingFlags.Static), parameter);
        scope.Expressions.Add(Expression.Assign(localVariable, valueExpression));

        foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
        {
            scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
            {
                string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;
                ParameterExpression localVariableResult = scope.CreateVariable(parameterType.Value, key);
                Expression valueExpressionResult = Expression.Property(localVariable, DictionaryIndexer, Expression.Constant(key));
                valueExpressionResult = valueExpressionResult.Type != parameterType.Value ? Expression.Assign(localVariableResult, Expression.Convert(valueExpressionResult, parameterType.Value)) : Expression.Assign(localVariableResult, valueExpressionResult);
                scope.Expressions.Add(Expression.Assign(localVariableResult, valueExpressionResult));
                return localVariableResult;
            }));
        }

        return parameterExpressions;
    }

    /// <summary>
    /// One IDictionary parameter named by a fresh Guid. The key "{0}" resolves to the parameter
    /// itself, converted if needed, while any other key indexes into it. Members are resolved only
    /// when hasBlock is set, and only for the first entry in enumeration order.
    /// </summary>
    private static List<ParameterExpression> InternalSingleDictionary(ExpressionScope scope, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames, bool hasBlock)
    {
        List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();
        ParameterExpression parameter = scope.CreateParameter(typeof(IDictionary), Guid.NewGuid().ToString());

        parameterExpressions.Add(parameter);

        foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
        {
            scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
            {
                string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;

                Expression valueExpression = parameterType.Key == "{0}" ? parameter : Expression.Property(parameter, DictionaryIndexer, Expression.Constant(key));
                return valueExpression.Type != parameterType.Value ? Expression.Convert(valueExpression, parameterType.Value) : valueExpression;
            }));
        }

        if (parameterTypes.Count > 0 && hasBlock)
        {
            KeyValuePair<string, Type> item = parameterTypes.First();
            if (InterfaceAndTypeCodeExtensions.GetTypeCodeOf(item.Value) == TypeCode.Object)
            {
                InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value);
            }
        }

        return parameterExpressions;
    }

    /// <summary>
    /// One IDictionary parameter named "{0}". The entry keyed by ZzzLinqDictionaryPrefix supplies
    /// an inner dictionary, entries prefixed with ZzzLinqDictionaryKeyPrefix become reads from it,
    /// and every other entry becomes a typed variable read from the parameter. The lambdas capture
    /// the linqDictionary variable rather than its value, so the inner dictionary entry can appear
    /// in any position as long as it is present before the names are used.
    /// </summary>
    private static List<ParameterExpression> InternalLinq(ExpressionScope scope, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames)
    {
        Expression linqDictionary = null;
        List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();
        ParameterExpression parameter = scope.CreateParameter(typeof(IDictionary), "{0}");

        parameterExpressions.Add(parameter);

        foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
        {
            if (parameterType.Key == CompilerManager.ZzzLinqDictionaryPrefix)
            {
                linqDictionary = Expression.Convert(Expression.Property(parameter, DictionaryIndexer, Expression.Constant(parameterType.Key)), parameterType.Value);
            }
            else if (parameterType.Key.StartsWith(CompilerManager.ZzzLinqDictionaryKeyPrefix))
            {
                // Replace removes the prefix wherever it occurs, e.g. ZzzLinqDictionaryKeyPrefix +
                // "name" becomes "name", which is the name the code uses.
                string entryKey = parameterType.Key.Replace(CompilerManager.ZzzLinqDictionaryKeyPrefix, "");

                scope.CreateLazyVariable(entryKey, new Lazy<Expression>(() =>
                {
                    string key = aliasNames.TryGetValue(entryKey, out string realKey) ? realKey : entryKey;
                    Expression valueExpression = Expression.Property(linqDictionary, DictionaryIndexer, Expression.Constant(key));
                    return valueExpression.Type != parameterType.Value ? Expression.Convert(valueExpression, parameterType.Value) : valueExpression;
                }));
            }
            else
            {
                ResolveDynamicParameter(scope, parameterType.Key, parameterType.Value);

                scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
                {
                    string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;
                    ParameterExpression localVariable = scope.CreateVariable(parameterType.Value, key);
                    Expression valueExpression = Expression.Property(parameter, DictionaryIndexer, Expression.Constant(key));
                    valueExpression = valueExpression.Type != parameterType.Value ? Expression.Assign(localVariable, Expression.Convert(valueExpression, parameterType.Value)) : Expression.Assign(localVariable, valueExpression);
                    scope.Expressions.Add(Expression.Assign(localVariable, valueExpression));
                    return localVariable;
                }));
            }
        }

        // Members are resolved for the first entry in enumeration order only, and only when its
        // type has TypeCode.Object.
        if (parameterTypes.Count > 0)
        {
            KeyValuePair<string, Type> item = parameterTypes.First();
            if (InterfaceAndTypeCodeExtensions.GetTypeCodeOf(item.Value) == TypeCode.Object)
            {
                InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value);
            }
        }

        return parameterExpressions;
    }

    /// <summary>
    /// One lambda parameter per entry, typed and named exactly as the entry. Each used name is
    /// copied into a local by a statement inserted at index 0, so the copies run before every
    /// statement already in the body. Without IncludeMemberFromAllParameters, members are resolved
    /// only for a single non-dynamic parameter; with it, every distinct non-dynamic object-kind
    /// type is resolved.
    /// </summary>
    private static List<ParameterExpression> InternalTyped(ExpressionScope scope, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames)
    {
        List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();

        foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
        {
            ResolveDynamicParameter(scope, parameterType.Key, parameterType.Value);

            ParameterExpression parameter = scope.CreateParameter(parameterType.Value, parameterType.Key);

            parameterExpressions.Add(parameter);

            scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
            {
                string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;
                ParameterExpression localVariable = scope.CreateVariable(parameterType.Value, key);
                BinaryExpression valueExpression = parameter.Type != parameterType.Value ? Expression.Assign(localVariable, Expression.Convert(parameter, parameterType.Value)) : Expression.Assign(localVariable, parameter);
                scope.Expressions.Insert(0, valueExpression);
                return localVariable;
            }));
        }

        if (scope.IncludeMemberFromAllParameters == false)
        {
            if (parameterTypes.Count == 1 && InterfaceAndTypeCodeExtensions.GetImplementedInterfaces(parameterTypes.First().Value).Contains(typeof(IDynamicMetaObjectProvider)) == false)
            {
                KeyValuePair<string, Type> item = parameterTypes.First();
                if (InterfaceAndTypeCodeExtensions.GetTypeCodeOf(item.Value) == TypeCode.Object)
                {
                    InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value);
                }
            }
        }

        else
        {
            HashSet<string> hashIgnorePropertyNames = new HashSet<string>();
            List<Type> types = new List<Type>();

            if (parameterTypes.Count > 0)
            {
                foreach (KeyValuePair<string, Type> item in parameterTypes)
                {
                    Type type = item.Value;
                    if (InterfaceAndTypeCodeExtensions.GetImplementedInterfaces(type).Contains(typeof(IDynamicMetaObjectProvider)) == false)
                    {
                        if ((!types.Contains(type)))
                        {
                            types.Add(type);

                            if (InterfaceAndTypeCodeExtensions.GetTypeCodeOf(type) == TypeCode.Object)
                            {
                                InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value, hashIgnorePropertyNames);
                            }
                        }
                    }
                }
            }
        }
        return parameterExpressions;
    }

    /// <summary>
    /// One object-typed lambda parameter per entry, converted to the declared type when the name is
    /// first used and copied into a local inserted at the front of the body. Members of the first
    /// parameter are resolved for a single non-dynamic parameter, or for any parameter count when
    /// hasBlock is set. With several parameters, members are resolved for each non-dynamic
    /// object-kind parameter, using only the names unique to its type.
    /// </summary>
    private static List<ParameterExpression> InternalUntyped(ExpressionScope scope, IDictionary<string, Type> parameterTypes, Dictionary<string, string> aliasNames, bool hasBlock = false)
    {
        List<ParameterExpression> parameterExpressions = new List<ParameterExpression>();

        foreach (KeyValuePair<string, Type> parameterType in parameterTypes)
        {
            ResolveDynamicParameter(scope, parameterType.Key, parameterType.Value);

            ParameterExpression parameter = scope.CreateParameter(typeof(object));

            parameterExpressions.Add(parameter);

            scope.CreateLazyVariable(parameterType.Key, new Lazy<Expression>(() =>
            {
                string key = aliasNames.TryGetValue(parameterType.Key, out string realKey) ? realKey : parameterType.Key;
                ParameterExpression localVariable = scope.CreateVariable(parameterType.Value, key);
                BinaryExpression valueExpression = parameter.Type != parameterType.Value ? Expression.Assign(localVariable, Expression.Convert(parameter, parameterType.Value)) : Expression.Assign(localVariable, parameter);
                scope.Expressions.Insert(0, valueExpression);
                return localVariable;
            }));
        }

        // A single dynamic parameter without a block satisfies neither branch, so no members are
        // resolved for it.
        if ((parameterTypes.Count == 1 && InterfaceAndTypeCodeExtensions.GetImplementedInterfaces(parameterTypes.First().Value).Contains(typeof(IDynamicMetaObjectProvider)) == false)
            || (parameterTypes.Count > 0 && hasBlock))
        {
            KeyValuePair<string, Type> item = parameterTypes.First();
            if (InterfaceAndTypeCodeExtensions.GetTypeCodeOf(item.Value) == TypeCode.Object)
            {
                InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value);
            }
        }
        else if (parameterTypes.Count > 1)
        {
            if (parameterTypes.Where(o => InterfaceAndTypeCodeExtensions.GetImplementedInterfaces(o.Value).Contains(typeof(IDynamicMetaObjectProvider)) == false && InterfaceAndTypeCodeExtensions.GetTypeCodeOf(o.Value) == TypeCode.Object).Count() > 0)
            {
                List<KeyValuePair<string, Type>> complexParameters = parameterTypes.Where(o => InterfaceAndTypeCodeExtensions.GetImplementedInterfaces(o.Value).Contains(typeof(IDynamicMetaObjectProvider)) == false && InterfaceAndTypeCodeExtensions.GetTypeCodeOf(o.Value) == TypeCode.Object).ToList();
                // A null result, from two parameters of the same type, skips member resolution for
                // all complex parameters.
                List<Tuple<Type, HashSet<string>, HashSet<string>>> staticRegisteredTypes = InternalGetMemberFromTypes(complexParameters.Select(o => o.Value).ToList());

                if (staticRegisteredTypes != null)
                {
                    foreach (KeyValuePair<string, Type> item in complexParameters)
                    {
                        InternalResolveTypeMember(scope, parameterTypes, item.Key, item.Value, null, staticRegisteredTypes);
                    }
                }
            }
        }

        return parameterExpressions;
    }

    /// <summary>
    /// Runs inside the compiled delegate at call time, numbering items in enumeration order, e.g.
    /// [10, "a"] gives {"{0}": 10, "{1}": "a"}; a null enumerable throws when the foreach starts.
    /// </summary>
    private static Dictionary<string, object> ResolveToParameterDictionary(IEnumerable enumerable)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        int i = 0;
        foreach (object item in enumerable)
        {
            result.Add("{" + i + "}", item);

            i++;
        }
        return result;
    }
}
