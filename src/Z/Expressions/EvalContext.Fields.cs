/*
 * Declares the per-context state of EvalContext: option flags, alias registries held in concurrent
 * dictionaries, and a compiled tree with its parameter list. It also declares a static template
 * instance and two small nested helpers. The fields hold no logic here; they are read and written
 * through the properties and methods of the other EvalContext parts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        /// <summary>
        /// The template context: every later context starts as a copy of its aliases.
        /// </summary>
        internal static EvalContext DefaultInstance;

        // Each field backs the property that reads it, in EvalContext.Properties.cs or
        // EvalContext.ConstructorAndProperties.cs.
        private bool useLocalCache;
        /// <summary>
        /// Keyed by alias name. Each value holds a set of extension methods as the keys of a
        /// concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> aliasExtensionMethods;
        private bool includeMemberFromAllParameters;
        private bool useSmartExecuteParameterResolution;
        private bool useShortCacheKey;
        private List<string> dynamicMemberNames;
        private ConcurrentDictionary<string, ConstantExpression> aliasGlobalConstants;
        private ConcurrentDictionary<string, object> aliasGlobalVariables;
        private ConcurrentDictionary<string, string> aliasKeywords;
        private ConcurrentDictionary<Guid, Dictionary<string, object>> aliasDictionaryGlobalVariables;
        private ConcurrentDictionary<string, object> aliasLocalVariables;
        private ConcurrentDictionary<string, Expression> aliasGlobalExpressionVariables;
        /// <summary>
        /// Pairs a list of methods with an expression under one alias name.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> aliasGlobalMethodVariables;
        private ConcurrentDictionary<string, string> aliasNameMap;
        private ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> aliasStaticMembers;
        private ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> aliasMembers;
        private ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> addMethodOverloads;
        private ConcurrentDictionary<string, Type> typeAliasMap;
        private ConcurrentDictionary<Assembly, Assembly> autoAddAssemblyMap;
        private List<Type> importedTypes;
        private List<Type> missingTypeList;
        private Expression lastCompiledTree;
        private List<ParameterExpression> lastCompiledParams;
        private bool constantFoldingDisabled;
        private BindingFlags bindingFlags;
        private int? maxLoopIteration;
        private bool forceIncludeInstanceMethodFromParameter;
        private string cacheKeyPrefixValue;
        private bool useCache;
        private bool useCaretForExponent;
        private bool retryOnMissingTypes;
        private bool autoAddMissing;
        private bool safeModeEnabled;
        private bool disableAutoReplaceDictionaryKey;
        private bool useTypeBeforeDynamic;
        private bool disableDynamicResolution;
        private bool forceObjectAsDynamic;
        private bool allowAddSubtractCollection;
        private bool forceCharAsStringFlag;
        private bool useEqualsAssignmentAsEqualsOperator;
        private Func<object, string, object> dynamicMissingValueFactory;
        private Action<VariableFactoryArgument> variableFactory;
        private DefaultNumberType defaultNumberKind;
        private string contextKeyText;
        private bool entityFrameworkRegistrationDisabled;

        private sealed partial class MemberSetHolder
        {
            /// <summary>
            /// Members are kept as keys of a concurrent dictionary, which allows concurrent adds
            /// without a lock.
            /// </summary>
            internal ConcurrentDictionary<MemberInfo, byte> MemberCache;
        }

        /// <summary>
        /// The lambdas of this class, cached once.
        /// </summary>
        private sealed class DelegateCache
        {
            /// <summary>
            /// One shared instance, created by the static initializer, so the class's members are
            /// built once.
            /// </summary>
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// True for every method and for a property without index parameters, such as
            /// string.Length. An indexer such as List&lt;int&gt;.Item, a field or a constructor
            /// gives false. The pattern variable property is in scope only on the right of
            /// &amp;&amp;, which binds tighter than ||.
            /// </summary>
            internal bool IsMethodOrParameterlessProperty(MemberInfo member)
            {
                return member is MethodInfo || member is PropertyInfo property && property.GetIndexParameters().Length == 0;
            }
        }
    }
}
