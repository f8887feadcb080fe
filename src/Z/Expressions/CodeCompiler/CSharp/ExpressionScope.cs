using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp.Helper;
using Z.Expressions.Compiler.Shared;
// ReSharper disable NotAccessedField.Global
#pragma warning disable 1591

namespace Z.Expressions.CodeCompiler.CSharp
{
    /// <summary>An expression scope.</summary>
    [ComVisible(false)]
    public class ExpressionScope
    {
        private static string preferedTypePrefixForFind = "ZZZ_expando_ZZZ";

        /// <summary>
        /// A Expression scope for the match. Usefull to track cached dynamic parameter expression.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> temporaryMethodTest;

        private Action<VariableFactoryArgument> variableFactory;

        /// <summary>
        /// A scope for the match. Usefull to track cached dynamic parameter expression.
        /// </summary>
        private HashSet<Guid> globalVariableGuids;

        internal LabelTarget ReturnLabel;

        internal bool IsBlockScope;

        internal Dictionary<string, LabelTarget> rootLabels = new Dictionary<string, LabelTarget>();
        internal Dictionary<string, LabelTarget> scopeLabels = new Dictionary<string, LabelTarget>();

        internal Dictionary<string, ParameterExpression> localVariables = new Dictionary<string, ParameterExpression>();

        internal bool UseLazyLookup;

        internal ParameterExpression ScopeParameter;

        /// <summary>Constants</summary>
        public Dictionary<string, ConstantExpression> Constants = new Dictionary<string, ConstantExpression>();

        public bool IsLinq;

        internal Dictionary<string, ParameterExpression> parameters = new Dictionary<string, ParameterExpression>();

        internal Dictionary<string, ParameterExpression> innerParameters = new Dictionary<string, ParameterExpression>();

        internal Dictionary<string, Expression> resolvedExpressions = new Dictionary<string, Expression>();

        public string OriginalCode;

        /// <summary>
        /// Get or set BindingFlags
        /// </summary>
        public BindingFlags BindingFlags;

        /// <summary><para>In Some case, we use "^" as exponent instead of Math.Pow</para></summary>
        public bool UseCaretForExponent;

        private bool disableDynamicResolution;

        /// <summary>Allow C# Xtreme add/substract operator on Collection</summary>
        /// <value>True to allow, false to disable the add subtract operator to collection.</value>
        private bool allowAddSubtractOperatorToCollection;

        internal Lazy<LabelTarget> breakLabel;

        private Lazy<LabelTarget> continueLabel;

        public Dictionary<MethodInfo, string> InstanceMethods = new Dictionary<MethodInfo, string>();

        /// <summary>The expressions.</summary>
        public List<Expression> Expressions = new List<Expression>();
        internal Dictionary<string, Type> namedTypes = new Dictionary<string, Type>();

        /// <summary>Gets or sets the prefered type prefix for find dynamic MemberName (ie: If EntityPatameter|StringParameter as ExpandoObject must us EntityPropertyName_ZZZ_expando_ZZZ_MemberName </summary>
        /// <value>The prefered type prefix for find.</value>
        public static string PreferedTypePrefixForFind
        {
            get { return preferedTypePrefixForFind; }
            set { preferedTypePrefixForFind = value; }
        }

        /// <summary><para>All alias declared in cache.</para></summary>
        /// <value>Hold a collection of global variables declared and used accross multiple lambda expression.</value>
        public ConcurrentDictionary<string, Expression> AliasGlobalExpressionVariables { get; set; } = new ConcurrentDictionary<string, Expression>();

        /// <summary>
        /// Get or set the aliases associated with their methods, for alias
        /// </summary>
        /// <value>All the alias declared in cache.</value>
        public ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>> AliasGlobalMethodVariables { get; set; } = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>();

        /// <summary>
        /// Used for alias.
        /// </summary>
        /// <value>The aliases used along with their extension methods.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethods { get; set; }

        /// <summary>All extension methods declared in cache.</summary>
        /// <value>All the extension methods associated to the aliases declared in cache.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>> AliasExtensionMethodsScope { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>();

        /// <summary>Hold a collection of Alias associated with a variable name that can be declared globally.</summary>
        /// <value>All the alias declared in cache.</value>
        public ConcurrentDictionary<string, string> AliasNames { get; set; }

        /// <summary>
        /// Used to include static members with alias.
        /// </summary>
        /// <value>The aliases used along with their static members.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembers { get; set; }

        /// <summary>All static members declared in cache.</summary>
        /// <value>All the static members associated to the aliases declared in cache.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasStaticMembersScope { get; set; } = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>();

        /// <summary>
        /// Used for alias.
        /// </summary>
        /// <value>The aliases used along with their extension methods.</value>
        public ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>> AliasMembers { get; set; }

        /// <summary><para>holds a collection of declared types in cache.</para></summary>
        /// <value>All the types declared in cache.</value>
        public ConcurrentDictionary<string, Type> AliasTypes { get; set; }
        internal Dictionary<string, Lazy<Expression>> lazyVariables = new Dictionary<string, Lazy<Expression>>();
        private HashSet<Type> excludedTypes = new HashSet<Type>();
        internal Dictionary<string, Type> compileTypes = new Dictionary<string, Type>();

        internal HashSet<Type> ExcludedTypes
        {
            get { return this.excludedTypes; }
            set { this.excludedTypes = value; }
        }

        /// <summary>The used types.</summary>
        public HashSet<Type> UsedTypes { get; set; }
        internal OverflowMode scopeKind;
        internal Type expectedType;
        internal bool isBuildingConst;
        internal bool resolveNamesAsTypes;
        internal ExpressionScope rootScope;
        internal ExpressionScope parentScope;
        internal ExpressionScope outermostScope;
        internal bool IsFoldingChecked { get { return this.scopeKind != OverflowMode.Unchecked; } }
        internal bool IsChecked { get { return this.scopeKind == OverflowMode.Checked; } }
        public bool SafeMode;
        internal Type labelType;
        internal bool needsNewLabel;
        internal bool isLabelPending;
        private int dynamicResolutionCount;
        internal int DynamicResolutionCount { get { return this.dynamicResolutionCount; } set { this.dynamicResolutionCount = value; } }

        /// <summary>Validate if we include a property names if the property exits in any parameter</summary>
        /// <value>True to if exist in any parameters.</value>
        public bool IncludeMemberFromAllParameters { get; set; }

        /// <summary>The dynamic member names.</summary>
        public List<string> DynamicMemberNames { get; set; }

        /// <summary>True to use type before dynamic type resolution</summary>
        /// <value>True to use type before dynamic.</value>
        public bool UseTypeBeforeDynamic { get; set; }

        /// <summary>True to force use object as dynamic type when the type can not be resolved</summary>
        /// <value>True to force use object as dynamic.</value>
        public bool ForceObjectAsDynamic { get; set; }

        /// <summary>Force resolution of instance method from parameter, we create a dictionary that can break performance</summary>
        public bool ForceIncludeInstanceMethodFromParameter { get; set; }

        /// <summary>Use smart type resolution</summary>
        public bool UseSmartTypeResolution { get; set; } = true;

        private Func<object, string, object> dynamicGetMemberMissingValueFactory;
        private DefaultNumberType defaultNumberType;
        private int? maxLoopIteration;
        private bool disableConstantFolding;

        /// <summary>Initializes a new instance of the ExpressionScope class.</summary>
        public ExpressionScope()
        {
            this.BindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            // A new scope is its own outermost scope until CreateChildScope or CreateInlineScope
            // overwrites the field.
            this.outermostScope = this;
        }

        /// <summary><para>1. Resolve dynamic parameter cout if not in a lambda</para></summary>
        /// <param name="Key">   The key.</param>
        /// <param name="memberType">Type of the member.</param>
        public void ResolveParameterDynamicCount(string Key, Type memberType)
        {
            // Keys starting with "{" mark unresolved parameters. Only dynamic, ExpandoObject or
            // marshal-by-ref types count, and this count gates the lazy dynamic lookup in
            // GetValueExpressionOrNull.
            if (!Key.StartsWith("{")) { return; } // if already solved or alias
            if (memberType == null) { return; } // if type unknow
            if (memberType != typeof(ExpandoObject) && !ConstantFolder.IsDynamicObject(memberType) && !memberType.IsMarshalByRef) { return; } // if not dynamic or com
            this.DynamicResolutionCount++;
        }

        /// <summary><para>Typed Type reference parameters used as parameter if dynamic</para></summary>
        public Dictionary<string, Type> DynamicPreferedType = new Dictionary<string, Type>();

        /// <summary>
        /// A Expression scope for the match. Usefull to track cached dynamic parameter expression.
        /// </summary>
        public ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>> TemporaryMethodTest
        {
            get { return this.temporaryMethodTest; }
            set { this.temporaryMethodTest = value; }
        }

        /// <summary>
        /// Create variable are not assigned.
        /// </summary>
        public Action<VariableFactoryArgument> VariableFactory
        {
            get { return this.variableFactory; }
            set { this.variableFactory = value; }
        }

        /// <summary>The hash value of global variable holding GUID.</summary>
        public HashSet<Guid> GlobalVariableGuids
        {
            get { return this.globalVariableGuids; }
            set { this.globalVariableGuids = value; }
        }

        /// <summary>Disable dynamic resoluation</summary>
        /// <value>True to disable dynamic resolution.</value>
        public bool DisableDynamicResolution
        {
            get { return this.disableDynamicResolution; }
            set { this.disableDynamicResolution = value; }
        }

        public bool AllowAddSubtractOperatorToCollection
        {
            get { return this.allowAddSubtractOperatorToCollection; }
            set { this.allowAddSubtractOperatorToCollection = value; }
        }

        public Func<object, string, object> DynamicGetMemberMissingValueFactory
        {
            get { return this.dynamicGetMemberMissingValueFactory; }
            set { this.dynamicGetMemberMissingValueFactory = value; }
        }

        public DefaultNumberType DefaultNumberType
        {
            get { return this.defaultNumberType; }
            set { this.defaultNumberType = value; }
        }

        public int? MaxLoopIteration
        {
            get { return this.maxLoopIteration; }
            set { this.maxLoopIteration = value; }
        }

        public bool DisableConstantFolding
        {
            get { return this.disableConstantFolding; }
            set { this.disableConstantFolding = value; }
        }

        /// <summary>Creates a body.</summary>
        public Expression CreateBody(bool isMain = false, Type tResult = null)
        {
            if (isMain)
            {
                if (this.parentScope != null)
                {
                    // add variable declare in parent scope when the parent is the outermost scope
                    if (this.parentScope == this.outermostScope)
                    {
                        // Locals and the prologue statements of the outermost scope are pulled
                        // into the main body, so variable-factory assignments run before user
                        // code. Add throws if a name exists in both scopes.
                        foreach (KeyValuePair<string, ParameterExpression> p in this.parentScope.localVariables)
                        {
                            this.localVariables.Add(p.Key, p.Value);
                        }

                        if (this.parentScope.Expressions.Count > 0)
                        {
                            this.Expressions.InsertRange(0, this.parentScope.Expressions);
                        }
                    }
                }

                // The return label is placed last, with a default value, so falling off the end of
                // the body yields default(T) of the label type.
                if (this.ReturnLabel != null)
                {
                    LabelTarget labTarget = this.ReturnLabel;
                    this.Expressions.Add(Expression.Label(labTarget, Expression.Default(labTarget.Type)));
                }
            }

            // A block is required whenever locals exist. Otherwise a single expression is returned
            // unwrapped, to avoid a needless Block node.
            Expression body = this.localVariables != null && this.localVariables.Count > 0
                                  ? Expression.Block(this.localVariables.Values, this.Expressions)
                                  : this.Expressions.Count == 0
                                        ? Expression.Empty()
                                        : this.Expressions.Count == 1
                                              ? this.Expressions[0]
                                              : Expression.Block(this.Expressions);

            if (tResult != null)
            {
                if (body.Type != tResult)
                {
                    if (body.Type == typeof(void))
                    {
                        // A void body with a typed result gets the result type's default appended,
                        // for example 0 for int. It is typed as the result type, so that a null
                        // default, as for string, is not typed object.
                        body = Expression.Block(body, Expression.Constant(TypeExtensions.GetDefaultValue(tResult), tResult));
                    }
                    else if (tResult == typeof(void))
                    {
                        if (tResult != body.Type)
                        {
                            body = Expression.Block(typeof(void), body);
                        }
                    }
                    else
                    {
                        body = ConstantFolder.ConvertExpression(body, tResult);
                    }
                }
            }

            return body;
        }

        /// <summary>Resolve Label, find using the block hierarchy, create one if unused</summary>
        /// <param name="name">The name.</param>
        /// <returns>A Label.</returns>
        internal LabelTarget FindOrCreateLabel(string name)
        {
            LabelTarget lab = null;
            ExpressionScope scope = this;
            while (scope != null)
            {
                if (scope.scopeLabels.TryGetValue(name, out lab))
                    break;
                // The search stops at rootScope, so labels in scopes outside an inline function
                // are invisible to it.
                scope = scope == this.rootScope ? null : scope.parentScope;
            }

            if (lab == null)
            {
                // An unknown label is kept in the root's pending set, so a forward goto can refer
                // to a label declared later. DeclareLabel then moves it into its scope.
                if (!this.rootScope.rootLabels.TryGetValue(name, out lab))
                {
                    lab = Expression.Label(name);
                    this.rootScope.rootLabels.Add(name, lab);
                }
            }

            return lab;
        }

        /// <summary>Resolve Label, look at all block scope if we allow jump</summary>
        /// <param name="name">The name.</param>
        /// <param name="node">The node.</param>
        /// <returns>A LabelTarget.</returns>
        internal LabelTarget DeclareLabel(string name, SyntaxNode node)
        {
            if (!this.scopeLabels.TryGetValue(name, out LabelTarget lab))
            {
                if (this.rootScope.rootLabels.TryGetValue(name, out lab))
                {
                    // move the label already used by a jump into this scope
                    this.rootScope.rootLabels.Remove(name);
                    this.scopeLabels.Add(name, lab);
                }
                else
                {
                    lab = Expression.Label(name);

                    ExpressionScope scope = this;
                    while (scope != null)
                    {
                        // This loop starts at this scope and stops at rootScope; the own scope was
                        // already checked, so only ancestors can raise the shadowing error.
                        if (scope.scopeLabels.ContainsKey(name))
                        {
                            throw ErrorMessages.CreateEvalException($"The label '{name}' shadows another label by the same name in a contained scope", node);
                        }

                        scope = scope == this.rootScope ? null : scope.parentScope;
                    }

                    this.scopeLabels.Add(name, lab);
                }
            }

            return lab;
        }

        /// <summary>Resolves the end.</summary>
        internal LabelTarget GetOrCreateReturnLabel(Type type = null)
        {
            // needsNewLabel takes the caller's type; isLabelPending reuses labelType inherited
            // from the parent. Both flags are cleared, so this happens once per root.
            if (this.rootScope.needsNewLabel || this.rootScope.isLabelPending)
            {
                this.rootScope.ReturnLabel = this.rootScope.needsNewLabel ? Expression.Label(type) : Expression.Label(this.rootScope.labelType);
                this.rootScope.needsNewLabel = false;
                this.rootScope.isLabelPending = false;
            }
            else if (this.rootScope.ReturnLabel == null)
            {
                this.rootScope.ReturnLabel = Expression.Label(this.rootScope.labelType);
            }

            return this.rootScope.ReturnLabel;
        }

        /// <summary>Resolves a return.</summary>
        internal LabelTarget EnsureAnyReturnLabel()
        {
            LabelTarget label = this.rootScope.ReturnLabel;
            if (label == null)
            {
                label = this.rootScope.ReturnLabel = Expression.Label();
            }

            return label;
        }

        /// <summary>Set the type of the label if any.</summary>
        /// <param name="jump">The current label.</param>
        /// <param name="type">Type of the label.</param>
        internal void SetLabelType(LabelTarget jump, Type type)
        {
            // LabelTarget exposes no setter for its type, so the private field is written through
            // reflection. This depends on the field being named "_type".
            typeof(LabelTarget).GetField("_type", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                .SetValue(jump, type);
        }

        /// <summary>Gets the break label.</summary>
        /// <exception cref="Exception">            Thrown when the label is not resolved and no node is given.</exception>
        /// <param name="node">  (optional) the node.</param>
        /// <returns>A LabelTarget.</returns>
        internal LabelTarget GetBreakLabel(SyntaxNode node = null)
        {
            if (this.breakLabel == null)
            {
                throw node != null
                          ? ErrorMessages.CreateErrorWithContext("Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".", node)
                          : new Exception("Unexpected unresolved jump");
            }

            return this.breakLabel.Value;
        }

        /// <summary>Gets the continue label.</summary>
        /// <exception cref="Exception">            Thrown when the label is not resolved and no node is given.</exception>
        /// <param name="node">  (optional) the node.</param>
        /// <returns>A LabelTarget.</returns>
        internal LabelTarget GetContinueLabel(SyntaxNode node = null)
        {
            if (this.continueLabel == null)
            {
                throw node != null
                          ? ErrorMessages.CreateErrorWithContext("Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".", node)
                          : new Exception("Unexpected unresolved jump");
            }

            return this.continueLabel.Value;
        }

        /// <summary>Query if the continue label of this scope has been created.</summary>
        /// <returns>True if created, false if not.</returns>
        internal bool IsContinueLabelCreated()
        {
            // This throws if the scope has no continue label at all. Callers must first have one
            // from CreateChildScope or from an inherited label.
            return this.continueLabel.IsValueCreated;
        }

        /// <summary>Query if the break label of this scope has been created.</summary>
        /// <returns>True if created, false if not.</returns>
        internal bool IsBreakLabelCreated()
        {
            return this.breakLabel.IsValueCreated;
        }

        /// <summary>Creates a child scope. When not found, request are send to the parent scope</summary>
        /// <param name="createBreakLabel">Use a new break label in this block.</param>
        /// <param name="createContinueLabel"> Use a new continue label in this block.</param>
        /// <returns>The new child.</returns>
        internal ExpressionScope CreateChildScope(bool createBreakLabel = false, bool createContinueLabel = false)
        {
            return new ExpressionScope
            {
                scopeKind = this.scopeKind,
                breakLabel = createBreakLabel ? new Lazy<LabelTarget>(Expression.Label) : this.breakLabel,
                continueLabel = createContinueLabel ? new Lazy<LabelTarget>(Expression.Label) : this.continueLabel,
                rootScope = this.rootScope,
                parentScope = this,
                outermostScope = this.outermostScope
            };
        }

        /// <summary>Creates a child scope. When not found, request are send to the parent scope.</summary>
        /// <param name="mode">The overflow mode.</param>
        /// <returns>The new child.</returns>
        internal ExpressionScope CreateChildScopeOfKind(OverflowMode mode)
        {
            ExpressionScope scope = this.CreateChildScope();
            scope.scopeKind = mode;
            return scope;
        }

        /// <summary>Newfunction scope, create new scope without access to parent declaration.</summary>
        /// <returns>The new call.</returns>
        internal ExpressionScope CreateInlineScope()
        {
            // An inline scope is its own root: labels, the return label and root-only name lookups
            // start fresh there. Label type settings are copied so returns stay typed.
            ExpressionScope scope = new ExpressionScope
            {
                scopeKind = this.scopeKind,
                IsBlockScope = true,
                parentScope = this,
                outermostScope = this.outermostScope,
                labelType = this.labelType,
                isLabelPending = this.isLabelPending,
                needsNewLabel = this.needsNewLabel
            };
            scope.rootScope = scope;
            return scope;
        }

        /// <summary>Resolve a type.</summary>
        /// <param name="name">The name.</param>
        /// <param name="type">[out] The type.</param>
        /// <returns>True if it succeeds, false if it fails.</returns>
        internal bool TryResolveType(string name, out Type type)
        {
            // Type resolution is always delegated to the outermost scope, which alone holds the
            // alias maps.
            if (this.outermostScope != this)
            {
                return this.outermostScope.TryResolveType(name, out type);
            }

            // resolving alias
            type = null;
            string realName = null;
            if (type == null)
            {
                if (this.AliasNames.TryGetValue(name, out realName))
                {
                    // Alias names are followed recursively; an alias that maps to itself would
                    // recurse without end.
                    return this.TryResolveType(realName, out type);
                }
            }

            if (type == null)
            {
                if (!this.AliasTypes.TryGetValue(name, out type))
                {
                    bool ignoreCase = (this.outermostScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase;
                    type = Type.GetType(name, false, ignoreCase);

                    // resolve the type from the System namespace
                    if (type == null)
                    {
                        if (this.UseSmartTypeResolution)
                        {
                            // The "System." prefix retry happens only for names not found as
                            // given, so "DateTime" can resolve without a namespace.
                            type = Type.GetType("System." + name, false, ignoreCase);
                        }
                    }
                }
            }

            if (type == null)
            {
                // Types registered through RegisterCompileType are the last resort, after alias
                // types and Type.GetType.
                this.compileTypes.TryGetValue(name, out type);
            }

            if (type != null)
            {
                Type t = type;
                if (this.UsedTypes != null)
                {
                    if (!this.UsedTypes.Contains(t))
                    {
                        this.UsedTypes.Add(t);
                    }
                }
            }

            return type != null;
        }

        /// <summary>Gets value expression or null.</summary>
        /// <param name="scope">      Current scope.</param>
        /// <param name="name">       The name.</param>
        public Expression GetValueExpressionOrNull(ExpressionScope scope, string name, bool disableAlias = false)
        {
            // Alias names are mapped only on the first call; parent-scope recursion passes true so
            // an alias is not remapped a second time.
            if (!disableAlias)
            {
                if (this.outermostScope.AliasNames.TryGetValue(name, out string realName))
                {
                    name = realName;
                }
            }

            Expression expression;
            ConcurrentDictionary<MemberInfo, byte> staticMember;
            Lazy<Expression> varExpression;

            if (this.localVariables.TryGetValue(name, out ParameterExpression ps))
            {
                // Resolve variable as Parameter
                expression = ps;
            }
            else if (this.Constants.TryGetValue(name, out ConstantExpression consts))
            {
                // Resolve variable as Constant
                expression = consts;
            }
            else if (this.innerParameters.TryGetValue(name, out ParameterExpression ips))
            {
                // Resolve variable as Inner Parameter
                expression = ips;
            }
            else if (!this.resolvedExpressions.TryGetValue(name, out expression))
            {
                // Root-scope parameters, static alias members, global alias variables and lazy
                // variables are consulted only at the scope with no parent. Child scopes reach
                // them through the recursion below.
                if (this.parentScope == null)
                {
                    if (this.parameters.TryGetValue(name, out ps))
                    {
                        // Resolve variable as Parameter of the root scope
                        expression = ps;
                    }
                    else if (this.AliasStaticMembers.TryGetValue(name, out staticMember) && staticMember.Any(p => p.Key is FieldInfo))
                    {
                        // Resolve variable as static field
                        expression = Expression.Field(null, (FieldInfo)staticMember.Single(p => p.Key is FieldInfo).Key);
                    }
                    else if (staticMember != null && staticMember.Keys.Count == 1 && staticMember.Any(p => p.Key is PropertyInfo pIgnoreIndexer && !pIgnoreIndexer.GetIndexParameters().Any()))
                    {
                        // Resolve variable as static property
                        expression = Expression.Property(null, (PropertyInfo)staticMember.Single(p => p.Key is PropertyInfo pIgnoreIndexer && !pIgnoreIndexer.GetIndexParameters().Any()).Key);
                    }
                    else if (!this.AliasGlobalExpressionVariables.TryGetValue(name, out expression))
                    {
                        // Resolve variable as lazy variable
                        expression = this.lazyVariables.TryGetValue(name, out varExpression) ? varExpression.Value : null;
                    }
                }
                else if (this.IsBlockScope && this.parameters.TryGetValue(name, out ps))
                {
                    // inner lambda with isolate scope
                    expression = ps;
                }
                else if (this.UseLazyLookup)
                {
                    // Resolve variable as lazy variable
                    expression = this.lazyVariables.TryGetValue(name, out varExpression) ? varExpression.Value : null;
                }
                else
                {
                    // Resolve variable from the parent scope
                    expression = this.parentScope.GetValueExpressionOrNull(scope, name, true);
                }
            }

            // Variable factory
            if (expression == null && !this.outermostScope.AliasTypes.ContainsKey(name) && !this.outermostScope.AliasStaticMembers.ContainsKey(name) && scope.outermostScope.VariableFactory != null)
            {
                VariableFactoryArgument argument = new VariableFactoryArgument
                {
                    Name = name
                };
                scope.outermostScope.VariableFactory(argument);
                if (argument.IsHandled)
                {
                    if (argument.IsExpressionValue)
                    {
                        Expression factoryExpression = (Expression)argument.Value;
                        // Dictionary.Add throws if the factory hands back a name already resolved.
                        // The entry is cached on the outermost scope so later lookups find it
                        // before calling the factory again.
                        this.outermostScope.resolvedExpressions.Add(argument.Name, factoryExpression);
                        expression = factoryExpression;
                    }
                    else
                    {
                        // A non-expression value becomes a real local assigned from a constant.
                        // The assignment is appended to the outermost body, so it runs wherever
                        // the body's statement order places it.
                        var factoryParameterExpression = scope.outermostScope.CreateVariable(argument.Value.GetType(), name);

                        BinaryExpression assign = Expression.Assign(factoryParameterExpression, Expression.Constant(argument.Value, factoryParameterExpression.Type));
                        scope.outermostScope.Expressions.Add(assign);
                        expression = factoryParameterExpression;
                    }
                }
            }

            // Dynamic
            if (expression == null)
            {
                Type aliasType = null;
                // A declared alias type wins over dynamic access only when UseTypeBeforeDynamic is
                // set and the type has a nested type of the same name.
                bool isAliasType = this.outermostScope.UseTypeBeforeDynamic && this.outermostScope.AliasTypes.TryGetValue(name, out aliasType);
                isAliasType = isAliasType ? TypeReflectionExtensions.IsVisibleAsNestedType(aliasType, scope.outermostScope.BindingFlags) : isAliasType;

                if (!isAliasType)
                {
                    // Dynamic member lookup on lazy variables happens only when the owner is
                    // unambiguous. That means a single lazy variable, the
                    // IncludeMemberFromAllParameters option, or exactly one dynamic parameter
                    // counted by ResolveParameterDynamicCount.
                    if (this.outermostScope.lazyVariables.Count == 1 || this.outermostScope.IncludeMemberFromAllParameters || this.outermostScope.lazyVariables.Count > 1 && this.outermostScope.DynamicResolutionCount == 1)
                    {
                        foreach (KeyValuePair<string, Lazy<Expression>> lazyVariable in this.outermostScope.lazyVariables)
                        {
                            // Keys starting with "{" mark parameters still pending resolution, the
                            // same convention checked in ResolveParameterDynamicCount.
                            if (!lazyVariable.Key.StartsWith("{")) { continue; } // if already solved or alias
                            Expression vexpr = lazyVariable.Value.Value;
                            if (vexpr == null) { continue; }
                            if (vexpr.Type != typeof(ExpandoObject) && !ConstantFolder.IsDynamicObject(vexpr.Type) && !vexpr.Type.IsMarshalByRef) { continue; } // if not dynamic or com

                            var getMemberBinder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, name, typeof(object),
                                                                                                  new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) });
                            // The name is recorded before the binder call is built, so
                            // DynamicMemberNames lists every member resolved dynamically,
                            // including duplicates across lookups.
                            this.outermostScope.DynamicMemberNames.Add(name);
                            expression = ReflectionHelper.DynamicUnary(getMemberBinder, typeof(object), vexpr);

                            // The lookup key is the parameter key, then the static prefix, then
                            // the member name. With key "{0}", the default prefix and member
                            // "Age", the key is "{0}ZZZ_expando_ZZZAge".
                            if (this.outermostScope.DynamicPreferedType.TryGetValue(lazyVariable.Key + preferedTypePrefixForFind + name, out Type preferedType))
                            {
                                expression = Expression.Convert(expression, preferedType);
                            }

                            // Only the first matching dynamic parameter supplies the member; later
                            // ones are never consulted.
                            break;
                        }
                    }
                }
            }

            if (expression == null)
            {
                Type aliasType = null;
                bool isAliasType = this.outermostScope.UseTypeBeforeDynamic && this.outermostScope.AliasTypes.TryGetValue(name, out aliasType);
                isAliasType = isAliasType ? TypeReflectionExtensions.IsVisibleAsNestedType(aliasType, scope.outermostScope.BindingFlags) : isAliasType;

                if (!isAliasType)
                {
                    // Unlike the lazy-variable pass, this fallback does not consult
                    // DynamicResolutionCount. With several root parameters it needs
                    // IncludeMemberFromAllParameters.
                    if (this.outermostScope.parameters.Count == 1 || this.outermostScope.IncludeMemberFromAllParameters)
                    {
                        foreach (KeyValuePair<string, ParameterExpression> parameterExpression in this.outermostScope.parameters)
                        {
                            if (!parameterExpression.Key.StartsWith("{")) { continue; } // if already solved or alias
                            if (parameterExpression.Value == null) { continue; }
                            ParameterExpression pexpr = parameterExpression.Value;
                            if (pexpr.Type != typeof(ExpandoObject) && !ConstantFolder.IsDynamicObject(pexpr.Type) && !pexpr.Type.IsMarshalByRef) { continue; } // if not dynamic or com
                            var getMemberBinder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, name, typeof(object), new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) });
                            this.outermostScope.DynamicMemberNames.Add(name);
                            expression = ReflectionHelper.DynamicUnary(getMemberBinder, typeof(object), pexpr);
                            break;
                        }
                    }
                }
            }

            return expression;
        }

        /// <summary>Create and register a lazy variable</summary>
        /// <param name="name">The name.</param>
        /// <param name="lazy">The lazy.</param>
        public void CreateLazyVariable(string name, Lazy<Expression> lazy)
        {
            if (!this.lazyVariables.ContainsKey(name))
            {
                this.lazyVariables.Add(name, lazy);
                return;
            }

            // A second registration under the same name is not rejected at once. The entry is
            // replaced by one that throws when read, so an ambiguous name fails only if the code
            // actually uses it.
            lazy = new Lazy<Expression>(() => throw new Exception("Oops! The following variable name has already been registered: '" + name + "'"));
            this.lazyVariables[name] = lazy;
        }

        /// <summary>Registers the compile type described by type.</summary>
        /// <param name="type">The type to register.</param>
        public void RegisterCompileType(Type type)
        {
            // Both the full and the short name are indexed. A later type with the same short name
            // overwrites the earlier entry.
            this.compileTypes[type.FullName] = type;
            this.compileTypes[type.Name] = type;
        }

        /// <summary>Creates a variable.</summary>
        /// <param name="type"> The type.</param>
        /// <param name="name">The name.</param>
        /// <returns>The new variable.</returns>
        public ParameterExpression CreateVariable(Type type, string name)
        {
            ParameterExpression parameter = Expression.Variable(type, name);
            ExpressionScope scope = this;
            while (scope != null)
            {
                // This walks every ancestor, including across inline scopes, and rejects any name
                // already used as a local or constant. It mirrors the C# rule against shadowing an
                // enclosing local.
                if (scope.localVariables.ContainsKey(name) || scope.Constants.ContainsKey(name))
                {
                    throw new Exception($"A local or parameter named '{name}' cannot be declared in this scope because that name is used in an enclosing local scope to define a local or parameter");
                }

                scope = scope.parentScope;
            }

            this.localVariables.Add(name, parameter);
            return parameter;
        }

        /// <summary>Creates a variable.</summary>
        /// <param name="type">The type.</param>
        /// <returns>The new variable.</returns>
        public ParameterExpression CreateVariable(Type type)
        {
            // A fresh GUID name cannot collide with user identifiers or with the ancestor check
            // above.
            return this.CreateVariable(type, Guid.NewGuid().ToString());
        }

        /// <summary>Creates a parameter.</summary>
        /// <param name="type"> The type.</param>
        /// <param name="name">The name.</param>
        /// <returns>The new parameter.</returns>
        public ParameterExpression CreateParameter(Type type, string name)
        {
            ParameterExpression parameter = Expression.Variable(type, name);
            // Parameters are not checked against enclosing scopes, unlike CreateVariable. Add
            // throws only on a duplicate within this scope.
            this.parameters.Add(name, parameter);
            return parameter;
        }

        /// <summary>Creates a parameter.</summary>
        /// <param name="type">The type.</param>
        /// <returns>The new parameter.</returns>
        public ParameterExpression CreateParameter(Type type)
        {
            return this.CreateParameter(type, Guid.NewGuid().ToString());
        }

        /// <summary><para>Creates an inner parameter (example linq query)</para></summary>
        /// <param name="type"> The type.</param>
        /// <param name="name">The name.</param>
        /// <returns>The new inner parameter.</returns>
        public ParameterExpression CreateInnerParameter(Type type, string name)
        {
            ParameterExpression parameter = Expression.Variable(type, name);
            this.innerParameters.Add(name, parameter);
            return parameter;
        }

        /// <summary>Creates an inner parameter.</summary>
        /// <param name="type">The type.</param>
        /// <returns>The new inner parameter.</returns>
        public ParameterExpression CreateInnerParameter(Type type)
        {
            return this.CreateInnerParameter(type, Guid.NewGuid().ToString());
        }

        public static void ResolzeLazyMember(ExpressionScope scope, string parameterName, Type memberType, HashSet<string> memberNames = null, List<Tuple<Type, HashSet<string>, HashSet<string>>> typeMemberMethodFilterList = null)
        {
            ResolveLazyMembers(scope, parameterName, memberType, memberNames, typeMemberMethodFilterList);
        }

        private static void ResolveLazyMembers(ExpressionScope scope, string parameterName, Type memberType, HashSet<string> memberNames = null, List<Tuple<Type, HashSet<string>, HashSet<string>>> typeMemberMethodFilterList = null)
        {
            if (memberNames == null)
            {
                memberNames = new HashSet<string>();
            }

            if (ReflectionHelper.GetTypeCodeOf(memberType) == TypeCode.Object)
            {
                var properties = memberType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Where(p => p.GetIndexParameters().Count() == 0).ToArray();
                var fields = memberType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                var methods = memberType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                if (typeMemberMethodFilterList != null)
                {
                    // Single throws when the filter list holds no entry, or more than one entry,
                    // for memberType, so a non-null list must carry exactly one tuple per resolved
                    // type.
                    var filter = typeMemberMethodFilterList.Single(p => p.Item1 == memberType);
                    List<PropertyInfo> validProperties = new List<PropertyInfo>();
                    PropertyInfo property;
                    for (int i = 0; i < properties.Length; i++)
                    {
                        property = properties[i];
                        // Properties and fields are both filtered by Item2; only methods use
                        // Item3.
                        if (filter.Item2.Contains(property.Name))
                        { validProperties.Add(property); }
                    }

                    List<FieldInfo> validFields = new List<FieldInfo>();
                    FieldInfo field;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        field = fields[i];
                        if (!filter.Item2.Contains(field.Name)) { continue; }
                        validFields.Add(field);
                    }

                    List<MethodInfo> validMethods = new List<MethodInfo>();
                    MethodInfo method;
                    for (int i = 0; i < methods.Length; i++)
                    {
                        method = methods[i];
                        if (!filter.Item3.Contains(method.Name)) { continue; }
                        validMethods.Add(method);
                    }

                    properties = validProperties.ToArray();
                    fields = validFields.ToArray();
                    methods = validMethods.ToArray();
                }

                for (int i = 0; i < properties.Length; i++)
                {
                    PropertyInfo property = properties[i];
                    // A name already claimed by an earlier parameter or member kind is skipped, so
                    // the first registration wins and properties take precedence over fields of
                    // the same name.
                    if (memberNames.Contains(property.Name)) { continue; }
                    // The lambda captures the loop-local property, not the index, so each lazy
                    // variable binds its own member. The parameter expression is looked up only
                    // when the value is first forced.
                    scope.CreateLazyVariable(property.Name, new Lazy<Expression>(() => Expression.Property(scope.GetValueExpressionOrNull(scope, parameterName), property)));
                    memberNames.Add(property.Name);
                }

                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (memberNames.Contains(field.Name)) { continue; }
                    scope.CreateLazyVariable(field.Name, new Lazy<Expression>(() => Expression.Field(scope.GetValueExpressionOrNull(scope, parameterName), field)));
                    memberNames.Add(field.Name);
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    // Dictionary.Add throws if the same MethodInfo is registered twice, for
                    // example when two parameters of the same type are resolved into one scope.
                    scope.InstanceMethods.Add(methods[i], parameterName);
                }
            }
        }
    }
}
