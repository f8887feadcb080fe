using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    /// <summary>A context used to store information during a eval execution like function, variable, ... </summary>
    public partial class EvalContext : IDisposable
    {
        /// <summary>Gets or sets the alias global method variables.</summary>
        /// <value>The alias global method variables.</value>
        public ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> AliasGlobalMethodVariables
        {
            get { return aliasGlobalMethodVariables; }
            set { aliasGlobalMethodVariables = value; }
        }

        /// <summary>Gets or sets the alias names.</summary>
        /// <value>The alias names.</value>
        public ConcurrentDictionary<string, string> AliasNames
        {
            get { return aliasNameMap; }
            set { aliasNameMap = value; }
        }

        /// <summary>
        /// Gets or sets the alias static members like DateTime.Now along with their associated assembly.
        /// </summary>
        /// <value>The alias static members.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembers
        {
            get { return aliasStaticMembers; }
            set { aliasStaticMembers = value; }
        }

        /// <summary>
        /// Gets or sets the alias members like Count, Length, ... along with their associated assembly.
        /// </summary>
        /// <value>The alias members.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasMembers
        {
            // The byte value in the inner dictionary is unused payload; the inner
            // ConcurrentDictionary serves as a thread-safe set of MemberInfo.
            get { return aliasMembers; }
            set { aliasMembers = value; }
        }

        /// <summary>
        /// Used internally to add methods
        /// </summary>
        public ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> InternalAddMethods
        {
            get { return addMethodOverloads; }
            set { addMethodOverloads = value; }
        }

        /// <summary>
        /// Gets or sets the alias types to use during evaluation.
        /// </summary>
        /// <value>The alias types.</value>
        public ConcurrentDictionary<string, Type> AliasTypes
        {
            get { return typeAliasMap; }
            set { typeAliasMap = value; }
        }

        /// <summary>
        /// Gets or sets <see cref="Assembly"/>(s) available to include the missing types. 
        /// <remarks>Activate <see cref="AutoAddMissingTypes"/> to use it.</remarks>
        /// </summary>
        public ConcurrentDictionary<Assembly, Assembly> AutoAddMissingTypeAssemblies
        {
            // Keys and values are the same Assembly, making the dictionary act as a concurrent set
            // of assemblies.
            get { return autoAddAssemblyMap; }
            set { autoAddAssemblyMap = value; }
        }

        /// <summary>
        /// Gets or sets a collection of <see cref="Type"/> used during the compilation. 
        /// <remarks>Useful for import/allow any class to be available in the evaluation.</remarks>
        /// </summary>
        /// <value>The list of <see cref="Type"/> used during the compilation.</value>
        public List<Type> UsedTypes
        {
            get { return importedTypes; }
            set { importedTypes = value; }
        }

        /// <summary>
        /// Gets or sets a collection of <see cref="Type"/> used and missing during the compilation.
        /// </summary>
        public List<Type> MissingTypes
        {
            get { return missingTypeList; }
            set { missingTypeList = value; }
        }

        /// <summary>
        /// Gets or sets the last expression compiled.
        /// <value>The expression compiled.</value>
        /// </summary>
        public Expression LastCompiledExpression
        {
            // Overwritten by each compilation, so it reflects only the most recent expression
            // compiled with this context.
            get { return lastCompiledTree; }
            set { lastCompiledTree = value; }
        }

        /// <summary>
        /// Gets or sets the last expression parameter compiled.
        /// <value>The expression parameter compiled.</value>
        /// </summary>
        public List<ParameterExpression> LastCompiledParameterExpressions
        {
            get { return lastCompiledParams; }
            set { lastCompiledParams = value; }
        }

        /// <summary>Gets or sets a value indicating whether the disable constant folding.</summary>
        /// <value>True if disable constant folding, false if not.</value>
        public bool DisableConstantFolding
        {
            get { return constantFoldingDisabled; }
            set { constantFoldingDisabled = value; }
        }

        /// <summary>
        /// Gets or sets the binding flags encapsulated in an <see cref="EvalContext"/> used by reflection to get <see cref="MemberInfo"/> during a evaluation.
        /// </summary>
        public BindingFlags BindingFlags
        {
            get { return bindingFlags; }
            set { bindingFlags = value; }
        }

        /// <summary>Gets or sets the maximum loop iteration allowed before exception to avoid infinite loop.</summary>
        /// <value>Number of maximum loop.</value>
        public int? MaxLoopIteration
        {
            // Null means no limit; a value counts loop iterations, not nesting depth.
            get { return maxLoopIteration; }
            set { maxLoopIteration = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether evaluation is case sensitive.
        /// <remarks>This property is used to generate <see cref="BindingFlags"/>.</remarks>
        /// </summary>
        public bool IsCaseSensitive
        {
            // Case sensitivity is not stored separately; it is derived from the IgnoreCase bit of
            // BindingFlags, so assigning BindingFlags directly also changes this value.
            get { return !BindingFlags.HasFlag(BindingFlags.IgnoreCase); }
            set
            {
                // The HasFlag guard matters because subtracting IgnoreCase when the bit is not set
                // would corrupt the other flags; for example, subtracting it from a value lacking
                // that bit borrows from higher bits.
                if (value && BindingFlags.HasFlag(BindingFlags.IgnoreCase))
                    BindingFlags -= BindingFlags.IgnoreCase;
                // Adding the flag only when absent keeps the setter idempotent; OR-ing twice would
                // be harmless, but the check keeps both branches symmetric.
                if (!value && !BindingFlags.HasFlag(BindingFlags.IgnoreCase))
                    BindingFlags |= BindingFlags.IgnoreCase;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to force include instance method when the parameter is the declaring type.
        /// </summary>
        /// <value>True if force include instance method with parameter, false if not.</value>
        public bool ForceIncludeInstanceMethodFromParameter
        {
            get { return forceIncludeInstanceMethodFromParameter; }
            set { forceIncludeInstanceMethodFromParameter = value; }
        }

        /// <summary>
        /// Gets or sets a value prefix for the CacheKey.
        /// </summary>
        public string CacheKeyPrefix
        {
            // A prefix lets callers share one cache while keeping the keys of different contexts
            // apart.
            get { return cacheKeyPrefixValue; }
            set { cacheKeyPrefixValue = value; }
        }

        /// <summary>Gets or sets a value indicating whether the use cache.</summary>
        /// <value>True if use cache, false if not.</value>
        public bool UseCache
        {
            get { return useCache; }
            set { useCache = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the compiler should uses Math.Pow for the operator ^ or use a binary XOR.
        /// </summary>
        /// <value>True if use caret for exponent, false if not.</value>
        public bool UseCaretForExponent
        {
            // True maps the ^ operator to Math.Pow; false keeps it as a binary XOR, so flipping
            // this changes the meaning of already written expressions.
            get { return useCaretForExponent; }
            set { useCaretForExponent = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to re-evaluate with missing types in added if exception thrown.
        /// </summary>
        /// <value>True if retry and throw missing types, false if not.</value>
        public bool RetryAndThrowMissingTypes
        {
            get { return retryOnMissingTypes; }
            set { retryOnMissingTypes = value; }
        }

        /// <summary>Gets or sets a value indicating whether the use smart type resolution.</summary>
        /// <value>True if use smart type resolution, false if not.</value>
        public bool UseSmartTypeResolution
        {
            get { return useSmartTypeResolution; }
            set { useSmartTypeResolution = value; }
        }

        /// <summary>Gets or sets a value indicating whether the automatic add missing type.</summary>
        /// <value>True if automatic add missing type, false if not.</value>
        public bool AutoAddMissingTypes
        {
            get { return autoAddMissing; }
            set { autoAddMissing = value; }
        }

        /// <summary>Gets or sets a value indicating whether the safe mode.</summary>
        /// <value>True if safe mode, false if not.</value>
        public bool SafeMode
        {
            get { return safeModeEnabled; }
            set { safeModeEnabled = value; }
        }

        /// <summary>Gets or sets a value indicating whether the disable automatic replace dictionary key.</summary>
        /// <value>True if disable automatic replace dictionary key, false if not.</value>
        public bool DisableAutoReplaceDictionaryKey
        {
            get { return disableAutoReplaceDictionaryKey; }
            set { disableAutoReplaceDictionaryKey = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the type before dynamic should be used when resolving a dynamic expression.
        /// </summary>
        /// <value>True if use smart dynamic resolution, false if not.</value>
        public bool UseTypeBeforeDynamic
        {
            get { return useTypeBeforeDynamic; }
            set { useTypeBeforeDynamic = value; }
        }

        /// <summary>Gets or sets a value indicating whether the disable dynamic resolution.</summary>
        /// <value>True if disable dynamic resolution, false if not.</value>
        public bool DisableDynamicResolution
        {
            get { return disableDynamicResolution; }
            set { disableDynamicResolution = value; }
        }

        /// <summary>Gets or sets a value indicating whether the force object as dynamic.</summary>
        /// <value>True if force object as dynamic, false if not.</value>
        public bool ForceObjectAsDynamic
        {
            get { return forceObjectAsDynamic; }
            set { forceObjectAsDynamic = value; }
        }

        /// <summary>Gets or sets a value indicating whether the allow add subtract operator to collection.</summary>
        /// <value>True if allow add subtract operator to collection, false if not.</value>
        public bool AllowAddSubtractOperatorToCollection
        {
            get { return allowAddSubtractCollection; }
            set { allowAddSubtractCollection = value; }
        }

        /// <summary>Gets or sets a value indicating whether the force char as string.</summary>
        /// <value>True if force char as string, false if not.</value>
        public bool ForceCharAsString
        {
            get { return forceCharAsStringFlag; }
            set { forceCharAsStringFlag = value; }
        }

        /// <summary>Gets or sets a value indicating whether the use equals assignment as equals operator.</summary>
        /// <value>True if use equals assignment as equals operator, false if not.</value>
        public bool UseEqualsAssignmentAsEqualsOperator
        {
            get { return useEqualsAssignmentAsEqualsOperator; }
            set { useEqualsAssignmentAsEqualsOperator = value; }
        }

        /// <summary>Gets or sets the factory used to get a value when a dynamic member is missing.</summary>
        /// <value>The dynamic get member missing value factory.</value>
        public Func<object, string, object> DynamicGetMemberMissingValueFactory
        {
            get { return dynamicMissingValueFactory; }
            set { dynamicMissingValueFactory = value; }
        }

        /// <summary>
        /// Gets or sets an action used to factory variable that does not exist.
        /// </summary>
        /// <value>The variable factory.</value>
        public Action<VariableFactoryArgument> VariableFactory
        {
            get { return variableFactory; }
            set { variableFactory = value; }
        }

        /// <summary>Gets or sets the default number type.</summary>
        /// <value>The default number type.</value>
        public DefaultNumberType DefaultNumberType
        {
            get { return defaultNumberKind; }
            set { defaultNumberKind = value; }
        }

        /// <summary>
        /// Internal key for this context; it is not exposed to callers and has no public setter.
        /// </summary>
        internal string ContextKey
        {
            get { return contextKeyText; }
            set { contextKeyText = value; }
        }

        /// <summary>Gets or sets a value indicating whether the disable automatic register entity framework.</summary>
        /// <value>True if disable automatic register entity framework, false if not.</value>
        public bool DisableAutoRegisterEntityFramework
        {
            get { return entityFrameworkRegistrationDisabled; }
            set { entityFrameworkRegistrationDisabled = value; }
        }

        /// <summary>Releases the data held by this context.</summary>
        public void Dispose()
        {
            // Dispose clears localCache, when there is one, before nulling it, so a second Dispose
            // call does nothing more; after disposal the alias and cache members are null and any
            // later read or evaluation through this context will fail.
            localCache?.Clear();
            localCache = null;
            AliasExtensionMethods = null;
            AliasGlobalConstants = null;
            AliasGlobalVariables = null;
            AliasDictionaryGlobalVariables = null;
            AliasGlobalExpressionVariables = null;
            AliasLocalVariables = null;
            AliasNames = null;
            AliasMembers = null;
            AliasStaticMembers = null;
            AliasTypes = null;
            InternalAddMethods = null;
            AutoAddMissingTypeAssemblies = null;
            MissingTypes = null;
            LastCompiledExpression = null;
            LastCompiledParameterExpressions = null;
        }

        internal object GetCachedValue(string key)
        {
            // The UseLocalCache check must be read the same way in GetCachedValue and
            // SetCachedValue, otherwise values written to one cache would be looked up in the
            // other and never found.
            if (UseLocalCache)
            {
                object value;
                // TryGetValue leaves value at its default when the key is absent, so a miss
                // returns null rather than throwing.
                localCache.TryGetValue(key, out value);
                return value;
            }

            // Without a local cache, lookups go to the shared EvalManager.Cache; MemoryCache.Get
            // returns null for a missing key, so a cached null and a miss look the same to the
            // caller.
            return EvalManager.Cache.Get(key);
        }

        internal void SetCachedValue(string key, object value)
        {
            if (UseLocalCache)
            {
                // The indexer overwrites any existing entry for the key, so the last writer wins
                // in the local cache.
                localCache[key] = value;
                return;
            }

            // AddOrGetExisting keeps the entry already stored under the key and does not overwrite
            // it, unlike the local branch which replaces the value; the empty CacheItemPolicy sets
            // no expiration, so the entry stays until the memory cache evicts it.
            EvalManager.Cache.AddOrGetExisting(new CacheItem(key, value), new CacheItemPolicy());
        }
    }
}
