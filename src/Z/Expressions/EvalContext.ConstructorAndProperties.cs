/*
 * Builds and configures evaluation contexts. The static constructor creates one shared default
 * context, and every later context starts from a copy of that default's alias tables rather than
 * from empty ones. The clone helpers rebuild the outer dictionaries and the nested collections,
 * while the stored values themselves are shared. Adding or removing a key in a new context's
 * tables therefore leaves the default untouched. The rest of the file exposes settings through
 * field-backed properties and offers chainable Unregister methods that remove entries from the
 * alias tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        /// <summary>
        /// DefaultInstance is assigned only after its own constructor returns, so building the
        /// default context cannot copy tables from itself; it runs InitializeAliases instead.
        /// </summary>
        static EvalContext()
        {
            DefaultInstance = new EvalContext();
            // GetName().Version can be null, and concatenating null yields the bare ", version: "
            // prefix instead of throwing.
            var version = typeof(EvalContext).Assembly.GetName().Version;
            CompilerManager.InternalZInfo = ", version: " + (version == null ? null : version.ToString());
        }

        /// <summary>
        /// A ConcurrentDictionary, so several threads evaluating through the same context can read
        /// and write it at once.
        /// </summary>
        internal ConcurrentDictionary<string, object> localCache = new ConcurrentDictionary<string, object>();

        private bool useSmartTypeResolution = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="EvalContext" /> class.
        /// </summary>
        public EvalContext()
        {
            UsedTypes = new List<Type>();
            // Uses the runtime type, so a subclass of EvalContext gets its own full name as prefix
            // and does not share the base class prefix.
            CacheKeyPrefix = GetType().FullName;
            UseCache = true;
            UseCaretForExponent = false;
            DefaultNumberType = DefaultNumberType.None;
            MissingTypes = null;
            RetryAndThrowMissingTypes = false;
            AutoAddMissingTypes = false;
            // Member lookups match names without regard to case, include non-public members, and
            // with FlattenHierarchy also reach public and protected static members of base types.
            BindingFlags = BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

            // Every context after the default copies the default's current tables, so aliases
            // registered on DefaultInstance before this point are inherited, and later changes on
            // either side stay separate.
            if (DefaultInstance != null)
            {
                // always copy the default aliases
                AliasDictionaryGlobalVariables = CloneDictionaryGlobalVariables();
                // The collection constructor copies the key/value pairs into a new table, while
                // the values are the same objects the default holds.
                AliasNames = new ConcurrentDictionary<string, string>(DefaultInstance.AliasNames);
                AliasGlobalExpressionVariables = new ConcurrentDictionary<string, Expression>(DefaultInstance.AliasGlobalExpressionVariables);
                AliasLocalVariables = new ConcurrentDictionary<string, object>(DefaultInstance.AliasLocalVariables);
                AutoAddMissingTypeAssemblies = new ConcurrentDictionary<Assembly, Assembly>(DefaultInstance.AutoAddMissingTypeAssemblies);
                AliasGlobalVariables = new ConcurrentDictionary<string, object>(DefaultInstance.AliasGlobalVariables);
                AliasGlobalConstants = new ConcurrentDictionary<string, ConstantExpression>(DefaultInstance.AliasGlobalConstants);
                InternalAddMethods = CloneInternalAddMethods();
                AliasMembers = CloneAliasMembers();
                AliasStaticMembers = CloneAliasStaticMembers();
                AliasTypes = new ConcurrentDictionary<string, Type>(DefaultInstance.AliasTypes);
                AliasExtensionMethods = CloneExtensionMethods();
                AliasKeywords = new ConcurrentDictionary<string, string>(DefaultInstance.AliasKeywords);
                AliasGlobalMethodVariables = CloneGlobalMethodVariables();
            }
            else
            {
                // don't create code with recursion dependency to default context
                InitializeAliases();
            }
        }

        /// <summary>
        /// Every table must exist before RegisterDefaultAliasUnsafe runs, because that call fills
        /// them; reversing the two steps would leave the registrations in tables that are then
        /// replaced by empty ones.
        /// </summary>
        internal void InitializeAliases()
        {
            AliasDictionaryGlobalVariables = new ConcurrentDictionary<Guid, Dictionary<string, object>>();
            AliasExtensionMethods = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();
            AliasGlobalConstants = new ConcurrentDictionary<string, ConstantExpression>();
            AliasGlobalExpressionVariables = new ConcurrentDictionary<string, Expression>();
            AliasGlobalMethodVariables = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();
            AliasGlobalVariables = new ConcurrentDictionary<string, object>();
            AliasKeywords = new ConcurrentDictionary<string, string>();
            AliasLocalVariables = new ConcurrentDictionary<string, object>();
            AliasMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
             AliasNames = new ConcurrentDictionary<string, string>();

            AliasStaticMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            AliasTypes = new ConcurrentDictionary<string, Type>();
            AutoAddMissingTypeAssemblies = new ConcurrentDictionary<Assembly, Assembly>();
            InternalAddMethods = new ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>();

            RegisterDefaultAliasUnsafe();
        }

        /// <summary>
        /// Copies each inner Dictionary into a fresh one, so adding a name under a Guid in this
        /// context does not add it to the default. The objects stored as values are still shared.
        /// TryAdd cannot fail here, since the source keys are already unique.
        /// </summary>
        internal static ConcurrentDictionary<Guid, Dictionary<string, object>> CloneDictionaryGlobalVariables()
        {
            var aliasDictionaryGlobalVariablesCopyNew = new ConcurrentDictionary<Guid, Dictionary<string, object>>();
            foreach (var item in DefaultInstance.AliasDictionaryGlobalVariables)
            {
                aliasDictionaryGlobalVariablesCopyNew.TryAdd(item.Key, new Dictionary<string, object>(item.Value));
            }

            return aliasDictionaryGlobalVariablesCopyNew;
        }

        /// <summary>
        /// Each name maps to its own ConcurrentDictionary keyed by MethodInfo, and that inner
        /// dictionary is rebuilt, so removing a method from one context leaves the default's entry
        /// intact.
        /// </summary>
        internal static ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> CloneExtensionMethods()
        {
            var concurrentDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();
            foreach (var item in DefaultInstance.AliasExtensionMethods)
            {
                concurrentDictionary.TryAdd(item.Key, new ConcurrentDictionary<MethodInfo, byte>(item.Value));
            }

            return concurrentDictionary;
        }

        /// <summary>
        /// The Tuple cannot be modified, so a new one is made: the MethodInfo list is copied, while
        /// the Expression in Item2 is the same instance the default holds.
        /// </summary>
        internal static ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> CloneGlobalMethodVariables()
        {
            var concurrentDictionary = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();

            foreach (var item in DefaultInstance.AliasGlobalMethodVariables)
            {
                concurrentDictionary.TryAdd(item.Key, new Tuple<List<MethodInfo>, Expression>(new List<MethodInfo>(item.Value.Item1), item.Value.Item2));
            }

            return concurrentDictionary;
        }

        /// <summary>
        /// Rebuilds each tuple with a new ZedParameterInfo list. Only ParameterType and Name are
        /// carried into each new ZedParameterInfo; the Type, string and bool items are reused as
        /// they are.
        /// </summary>
        internal static ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> CloneInternalAddMethods()
        {
            var concurrentDictionary = new ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>();

            foreach (var item in DefaultInstance.InternalAddMethods)
            {
                concurrentDictionary.TryAdd(item.Key, new Tuple<Type, string, bool, List<ZedParameterInfo>>(
                                                          item.Value.Item1, item.Value.Item2, item.Value.Item3, item.Value.Item4.Select(zedParameterInfo => new ZedParameterInfo(zedParameterInfo.ParameterType, zedParameterInfo.Name)).ToList()));
            }

            return concurrentDictionary;
        }

        /// <summary>
        /// Same one-level-deep copy as for extension methods, applied to the instance member table.
        /// </summary>
        internal static ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> CloneAliasMembers()
        {
            var concurrentDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            foreach (var item in DefaultInstance.AliasMembers)
            {
                concurrentDictionary.TryAdd(item.Key, new ConcurrentDictionary<MemberInfo, byte>(item.Value));
            }

            return concurrentDictionary;
        }

        /// <summary>
        /// Same copy again for the static member table, which is kept apart from AliasMembers.
        /// </summary>
        internal static ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> CloneAliasStaticMembers()
        {
            var concurrentDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();
            foreach (var item in DefaultInstance.AliasStaticMembers)
            {
                concurrentDictionary.TryAdd(item.Key, new ConcurrentDictionary<MemberInfo, byte>(item.Value));
            }

            return concurrentDictionary;
        }

        /// <summary>
        /// Indicates if the local cache should be used (only for debugging)
        /// </summary>
        public bool UseLocalCache
        {
            get { return useLocalCache; }
            set { useLocalCache = value; }
        }

        /// <summary>
        /// Gets or sets the alias extension methods.
        /// </summary>
        /// <value>The alias extension methods.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethods
        {
            // The setter swaps in a whole new table, replacing the copy the constructor made
            // rather than merging into it.
            get { return aliasExtensionMethods; }
            set { aliasExtensionMethods = value; }
        }

        /// <summary>Gets or sets a value that set if the parameter member (eg: var q= new {MyCustomer=new {Id="MyId"}} ; q.MyCustomer.Id) can be access directly without defining the proxy object first.</summary>
        /// <value>true if the parameter member can be access directly without defining the proxy object first, false otherwise.</value>
        public bool IncludeMemberFromAllParameters
        {
            get { return includeMemberFromAllParameters; }
            set { includeMemberFromAllParameters = value; }
        }

        /// <summary>
        /// Indicates if we can use the type first assembly then read the parameters type when executing an expression.
        /// When true, allow you to execute: q = Eval.Execute("customer.Name = \"Value\"", new { customer = new Customer { Id = 1 }});
        /// If you want to avoid the smart mode and cannot fully use the type solicited in the expression, use:
        /// q =Eval.Execute("customer.Name = \"Value\"", new { customer = default(Customer) });
        /// - False by default -
        /// </summary>
        public bool UseSmartExecuteParameterResolution
        {
            get { return useSmartExecuteParameterResolution; }
            set { useSmartExecuteParameterResolution = value; }
        }
        public bool UseShortCacheKey
        {
            get { return useShortCacheKey; }
            set { useShortCacheKey = value; }
        }

        public List<string> DynamicMemberNames
        {
            get { return dynamicMemberNames; }
            set { dynamicMemberNames = value; }
        }

        /// <summary>
        /// Like the other Alias tables, assigning here replaces this context's table only;
        /// DefaultInstance and other contexts keep their own.
        /// </summary>
        public ConcurrentDictionary<string, ConstantExpression> AliasGlobalConstants
        {
            get { return aliasGlobalConstants; }
            set { aliasGlobalConstants = value; }
        }

        public ConcurrentDictionary<string, object> AliasGlobalVariables
        {
            get { return aliasGlobalVariables; }
            set { aliasGlobalVariables = value; }
        }
        public ConcurrentDictionary<string, string> AliasKeywords
        {
            get { return aliasKeywords; }
            set { aliasKeywords = value; }
        }

        public ConcurrentDictionary<Guid, Dictionary<string, object>> AliasDictionaryGlobalVariables
        {
            get { return aliasDictionaryGlobalVariables; }
            set { aliasDictionaryGlobalVariables = value; }
        }
        public ConcurrentDictionary<string, object> AliasLocalVariables
        {
            get { return aliasLocalVariables; }
            set { aliasLocalVariables = value; }
        }
        public ConcurrentDictionary<string, Expression> AliasGlobalExpressionVariables
        {
            get { return aliasGlobalExpressionVariables; }
            set { aliasGlobalExpressionVariables = value; }
        }

        /// <summary>
        /// Processes each member in array order. An empty array returns the context unchanged, and
        /// a null array throws when its Length is read.
        /// </summary>
        public EvalContext UnregisterMember(params MemberInfo[] members)
        {
            for (int i = 0; i < members.Length; i++)
            {
                var item = members[i];

                // The check is by the declaring type's full name. When that type is registered,
                // its type aliases and extension methods are dropped and RegisterMember is called
                // for it, before this member's own entry is removed.
                if (item.DeclaringType != null && AliasTypes.ContainsKey(item.DeclaringType.FullName))
                {
                    UnregisterType(item.DeclaringType);
                    RegisterMember(item.DeclaringType);
                }

                ConcurrentDictionary<MemberInfo, byte> memberInfos;
                // Removes only this exact MemberInfo from the bucket stored under its name; other
                // members sharing that name, such as overloads, stay in the bucket.
                if (AliasMembers.TryGetValue(item.Name, out memberInfos))
                {
                    byte value;
                    memberInfos.TryRemove(item, out value);
                }
            }

            return this;
        }

        /// <summary>
        /// Clears fields, methods and properties in that order for each given type through the
        /// three dedicated helpers.
        /// </summary>
        public EvalContext UnregisterStaticMember(params Type[] types)
        {
            UnregisterStaticField(types);
            UnregisterStaticMethod(types);
            UnregisterStaticProperty(types);

            return this;
        }
        /// <summary>
        /// Splits the members by kind. Only FieldInfo, PropertyInfo and MethodInfo are passed on,
        /// so events and constructors (ConstructorInfo is not a MethodInfo) are ignored. Each
        /// helper receives an array, possibly empty.
        /// </summary>
        public EvalContext UnregisterStaticMember(params MemberInfo[] members)
        {
            var fieldInfos = members.OfType<FieldInfo>();
            var propertyInfos = members.OfType<PropertyInfo>();
            var methodInfos = members.OfType<MethodInfo>();

            UnregisterStaticField(fieldInfos.ToArray());
            UnregisterStaticProperty(propertyInfos.ToArray());
            UnregisterStaticMethod(methodInfos.ToArray());

            return this;
        }
        /// <summary>
        /// Each type is removed under both its short and full name. For example, List&lt;int&gt;'s
        /// type drops the keys "List`1" and its full name. The extension methods for all given
        /// types are removed afterwards in one call.
        /// </summary>
        public EvalContext UnregisterType(params Type[] types)
        {
            foreach (var type in types)
            {
                AliasTypes.TryRemove(type.Name, out Type value);
                AliasTypes.TryRemove(type.FullName, out value);
            }

            UnregisterExtensionMethod(types);

            return this;
        }

    }
}
