internal partial class ApplicableMemberResolver
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Projects an entry of a name-keyed method cache to the methods filed under that name. The
        /// byte values are never read, so the inner dictionary acts as a set of MethodInfo, and
        /// only its Keys are returned.
        /// </summary>
        internal System.Collections.Generic.ICollection<System.Reflection.MethodInfo> GetMethodKeys(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return entry.Value.Keys;
        }
        /// <summary>
        /// Only widens the static type to IEnumerable. An upcast returns the same object, so the
        /// caller enumerates the very collection GetMethodKeys produced.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> AsMethodEnumerable(System.Collections.Generic.ICollection<System.Reflection.MethodInfo> methods)
        {
            return methods;
        }
        /// <summary>
        /// Gives the same result as GetMethodKeys for the same entry: the Keys of the inner method
        /// set, whose byte values play no part.
        /// </summary>
        internal System.Collections.Generic.ICollection<System.Reflection.MethodInfo> SelectMethodKeys(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return entry.Value.Keys;
        }
        /// <summary>
        /// Same upcast as AsMethodEnumerable; the argument comes back as the same object, typed as
        /// a sequence.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> AsMethodSequence(System.Collections.Generic.ICollection<System.Reflection.MethodInfo> methods)
        {
            return methods;
        }
        /// <summary>
        /// GetBaseDefinition on a virtual method returns the method as first declared up the
        /// hierarchy, so an override and the method it overrides map to one MethodInfo. For
        /// example, a class's override of ToString maps to object.ToString. Non-virtual methods
        /// come back unchanged.
        /// </summary>
        internal System.Reflection.MethodInfo GetBaseDefinitionIfVirtual(System.Reflection.MethodInfo method)
        {
            return method.IsVirtual ? method.GetBaseDefinition() : method;
        }
        /// <summary>
        /// Reads only the MethodInfo key of a method-to-string entry; the string value is dropped.
        /// </summary>
        internal System.Reflection.MethodInfo GetMethodKey(System.Collections.Generic.KeyValuePair<System.Reflection.MethodInfo, string> entry)
        {
            return entry.Key;
        }
        /// <summary>
        /// Same projection as GetMethodKeys: the method keys of one name-keyed cache entry.
        /// </summary>
        internal System.Collections.Generic.ICollection<System.Reflection.MethodInfo> SelectCachedMethods(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return entry.Value.Keys;
        }
        /// <summary>
        /// Upcast only; returns its argument as IEnumerable.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> AsMethodCollection(System.Collections.Generic.ICollection<System.Reflection.MethodInfo> methods)
        {
            return methods;
        }
        /// <summary>
        /// Same projection as GetMethodKeys, returning the Keys of the entry's inner method set.
        /// </summary>
        internal System.Collections.Generic.ICollection<System.Reflection.MethodInfo> GetCachedMethodKeys(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return entry.Value.Keys;
        }
        /// <summary>
        /// Upcast only; returns its argument as IEnumerable.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> ToMethodEnumerable(System.Collections.Generic.ICollection<System.Reflection.MethodInfo> methods)
        {
            return methods;
        }
        /// <summary>
        /// Info whose Value is null yields false without calling ConstantFolder.IsDynamicOrObject,
        /// because the &amp;&amp; stops on the null check. Otherwise the result is whatever
        /// IsDynamicOrObject reports for the value expression.
        /// </summary>
        internal bool HasResolvableValue(Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo info)
        {
            int hasValue;
            if (info.Value != null)
            {
                hasValue = 1;
            }
            else
            {
                hasValue = 0;
            }
            return hasValue == 1 && ConstantFolder.IsDynamicOrObject(info.Value);
        }
        /// <summary>
        /// Each of ValueType, MethodParameter and ParameterType must be non-null, and any null
        /// gives false. The result is true only when the argument's type is object or ExpandoObject
        /// and the declared parameter type is neither of them. Example: value type object and
        /// parameter string gives true. Value type ExpandoObject and parameter object gives false.
        /// Value type int gives false for any parameter.
        /// </summary>
        internal bool IsAssignableParameter(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
        {
            int hasValueType;
            if (parameter.ValueType != null)
            {
                hasValueType = 1;
            }
            else
            {
                hasValueType = 0;
            }
            if (hasValueType == 1)
            {
                int hasMethodParameter;
                if (parameter.MethodParameter != null)
                {
                    hasMethodParameter = 1;
                }
                else
                {
                    hasMethodParameter = 0;
                }
                if (hasMethodParameter == 1)
                {
                    int hasParameterType;
                    if (parameter.MethodParameter.ParameterType != null)
                    {
                        hasParameterType = 1;
                    }
                    else
                    {
                        hasParameterType = 0;
                    }
                    if (hasParameterType == 1)
                    {
                        if (parameter.ValueType == typeof(object) || parameter.ValueType == typeof(System.Dynamic.ExpandoObject))
                        {
                            int isNotObject;
                            if (parameter.MethodParameter.ParameterType != typeof(object))
                            {
                                isNotObject = 1;
                            }
                            else
                            {
                                isNotObject = 0;
                            }
                            return isNotObject == 1 && parameter.MethodParameter.ParameterType != typeof(System.Dynamic.ExpandoObject);
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Uses MethodInfo.ToString, which gives return type, name and parameter types. A member
        /// with no Method yields null rather than an empty string.
        /// </summary>
        internal string GetMemberSignature(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            int hasMethod;
            if (member.Method != null)
            {
                hasMethod = 1;
            }
            else
            {
                hasMethod = 0;
            }
            return hasMethod == 1 ? member.Method.ToString() : null;
        }
        /// <summary>
        /// True exactly when the member is not flagged IsAmbiguous. No other flag is consulted.
        /// </summary>
        internal bool IsNotExcluded(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            return !member.IsAmbiguous;
        }
        /// <summary>
        /// Same test as IsNotExcluded: passes every member whose IsAmbiguous is false.
        /// </summary>
        internal bool IsNotSkipped(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            return !member.IsAmbiguous;
        }
        /// <summary>
        /// Returns the member's own Parameters list rather than a copy, so later changes to that
        /// list are visible through the result.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter> GetParameters(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            return member.Parameters;
        }
        /// <summary>
        /// Wraps the member together with its own Parameters list, the same instance and not a
        /// copy. The selectors below can then index parameters by position and still map back to
        /// the member.
        /// </summary>
        internal MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> PairWithParameters(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            return new MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>>(member, member.Parameters);
        }
        /// <summary>
        /// Reads Count from the paired list, which is the member's live Parameters list.
        /// </summary>
        internal int CountParameters(MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> pair)
        {
            return pair.Parameter.Count;
        }
        /// <summary>
        /// Recovers the member from a pair, the inverse of PairWithParameters.
        /// </summary>
        internal Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember GetPairedMember(MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> pair)
        {
            return pair.Member;
        }
        /// <summary>
        /// Clears IsTied only; it does not touch IsAmbiguous, so the member can still pass
        /// IsNotExcluded.
        /// </summary>
        internal void DisableMember(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            member.IsTied = false;
        }
        /// <summary>
        /// Builds the argument from the type's Name alone, so a generic parameter T yields "T" and
        /// a generic type yields its name with arity, such as "List`1". The name filters below
        /// therefore match arguments by this string.
        /// </summary>
        internal Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument CreateGenericArgument(System.Type type)
        {
            return new Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument(type.Name);
        }
        internal System.Type GetParameterType(System.Reflection.ParameterInfo parameter)
        {
            return parameter.ParameterType;
        }
        /// <summary>
        /// Checks the expandable form first. When it is present, the result is an array of the
        /// first expanded value's type, so a first value of type int gives int[]. That list must
        /// hold at least one expression.
        /// </summary>
        internal System.Type ResolveValueType(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
        {
            int hasExpandable;
            if (parameter.FormExpandableValueExpressions != null)
            {
                hasExpandable = 1;
            }
            else
            {
                hasExpandable = 0;
            }
            if (hasExpandable == 1)
            {
                return parameter.FormExpandableValueExpressions[0].Type.MakeArrayType();
            }
            // Only reached when there is no expandable form. A normal-form argument that is a null
            // constant yields null, so a bare null literal contributes no value type. Any other
            // normal-form expression, constant or not, yields its Expression.Type.
            int hasNormal;
            if (parameter.FormNormalValueExpression != null)
            {
                hasNormal = 1;
            }
            else
            {
                hasNormal = 0;
            }
            if (hasNormal == 1)
            {
                System.Linq.Expressions.ConstantExpression constant = parameter.FormNormalValueExpression as System.Linq.Expressions.ConstantExpression;
                int isConstant;
                if (constant != null)
                {
                    isConstant = 1;
                }
                else
                {
                    isConstant = 0;
                }
                if (isConstant == 1)
                {
                    if (constant.Value == null)
                    {
                        return null;
                    }
                }
                return parameter.FormNormalValueExpression.Type;
            }
            // Neither form is set, so no value type can be derived.
            return null;
        }
        /// <summary>
        /// A generic argument whose Type is still null has no type inferred for it yet.
        /// </summary>
        internal bool IsUnboundArgument(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Type == null;
        }
        /// <summary>
        /// Tests only the CLR type name prefix, ignoring namespace and type arguments. It therefore
        /// accepts every Func arity, such as "Func`2" or "Func`3", and Expression&lt;TDelegate&gt;
        /// ("Expression`1"), but not Action delegates. MethodParameter must be non-null.
        /// </summary>
        internal bool IsDelegateOrExpressionParameter(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
        {
            return parameter.MethodParameter.ParameterType.Name.StartsWith("Func`") || parameter.MethodParameter.ParameterType.Name.StartsWith("Expression`");
        }
        /// <summary>
        /// Same test as IsUnboundArgument: true while no Type has been assigned.
        /// </summary>
        internal bool IsUnresolvedArgument(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Type == null;
        }
        internal System.Type GetArgumentType(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Type;
        }
        /// <summary>
        /// An info with a null Name passes here and fails HasName.
        /// </summary>
        internal bool HasNoName(Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo info)
        {
            return info.Name == null;
        }
        internal System.Linq.Expressions.Expression GetValueExpression(Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo info)
        {
            return info.Value;
        }
        /// <summary>
        /// Exact complement of HasNoName.
        /// </summary>
        internal bool HasName(Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo info)
        {
            return info.Name != null;
        }
    }
    /// <summary>
    /// Captures TargetType, which must be set before either predicate runs. Both predicates give
    /// the same answer.
    /// </summary>
    private sealed class InterfaceFilterClosure
    {
        public System.Type TargetType;
        public InterfaceFilterClosure()
        {
        }
        /// <summary>
        /// Requires a generic instance according to ReflectionHelper.IsGenericInstance, then
        /// compares bare Type.Name. The name carries arity but neither namespace nor type
        /// arguments, so IEnumerable&lt;int&gt; and IEnumerable&lt;string&gt; both match a target
        /// named "IEnumerable`1".
        /// </summary>
        internal bool MatchesTargetName(System.Type type)
        {
            int isGeneric;
            if (ReflectionHelper.IsGenericInstance(type))
            {
                isGeneric = 1;
            }
            else
            {
                isGeneric = 0;
            }
            return isGeneric == 1 && type.Name == this.TargetType.Name;
        }
        /// <summary>
        /// Same test as MatchesTargetName.
        /// </summary>
        internal bool IsTargetNamedType(System.Type type)
        {
            int isGeneric;
            if (ReflectionHelper.IsGenericInstance(type))
            {
                isGeneric = 1;
            }
            else
            {
                isGeneric = 0;
            }
            return isGeneric == 1 && type.Name == this.TargetType.Name;
        }
    }
    /// <summary>
    /// Only the first element of TargetTypes is compared, so the array must be non-empty. Later
    /// elements are ignored.
    /// </summary>
    private sealed class FirstTypeNameFilter
    {
        public System.Type[] TargetTypes;
        public FirstTypeNameFilter()
        {
        }
        /// <summary>
        /// String == in C# is ordinal and case-sensitive. Argument names built by
        /// CreateGenericArgument must therefore match the type's Name exactly.
        /// </summary>
        internal bool MatchesFirstTargetName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.TargetTypes[0].Name;
        }
    }
    /// <summary>
    /// Matches a generic argument against a plain name string rather than a Type.
    /// </summary>
    private sealed class ArgumentNameFilter
    {
        public string TargetName;
        public ArgumentNameFilter()
        {
        }
        internal bool MatchesTargetArgumentName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.TargetName;
        }
    }
    /// <summary>
    /// Holds the type whose Name the argument must equal exactly. The field must be set before the
    /// predicate runs.
    /// </summary>
    private sealed class ExpectedTypeNameFilter
    {
        public System.Type ExpectedType;
        public ExpectedTypeNameFilter()
        {
        }
        internal bool MatchesExpectedTypeName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.ExpectedType.Name;
        }
    }
    /// <summary>
    /// Same name test as ExpectedTypeNameFilter, against ComparisonType.
    /// </summary>
    private sealed class ComparisonTypeNameFilter
    {
        public System.Type ComparisonType;
        public ComparisonTypeNameFilter()
        {
        }
        internal bool MatchesComparisonTypeName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.ComparisonType.Name;
        }
    }
    /// <summary>
    /// ReferenceType must be set before either predicate is used.
    /// </summary>
    private sealed class GenericParameterMatcher
    {
        public System.Type ReferenceType;
        public GenericParameterMatcher()
        {
        }
        internal bool MatchesReferenceTypeName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.ReferenceType.Name;
        }
        /// <summary>
        /// Compares against the name of element [0] of what ReflectionHelper.GetGenericArgumentsOf
        /// returns for ReferenceType. That call must yield at least one type.
        /// </summary>
        internal bool MatchesReferenceElementName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == ReflectionHelper.GetGenericArgumentsOf(this.ReferenceType)[0].Name;
        }
    }
    /// <summary>
    /// Same exact-name test as ExpectedTypeNameFilter, against SearchType.
    /// </summary>
    private sealed class GenericElementMatcher
    {
        public System.Type SearchType;
        public GenericElementMatcher()
        {
        }
        internal bool MatchesSearchTypeName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.SearchType.Name;
        }
    }
    /// <summary>
    /// Like FirstTypeNameFilter, only SearchTypes[0] takes part, so the array must be non-empty.
    /// </summary>
    private sealed class ElementTypeMatcher
    {
        public System.Type[] SearchTypes;
        public ElementTypeMatcher()
        {
        }
        internal bool MatchesFirstSearchTypeName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberGenericArgument argument)
        {
            return argument.Name == this.SearchTypes[0].Name;
        }
    }
    /// <summary>
    /// Pairs a supplied argument with a reflected parameter by exact, case-sensitive name equality.
    /// </summary>
    private sealed class OptionalParameterMatcher
    {
        public System.Reflection.ParameterInfo TargetParameter;
        public OptionalParameterMatcher()
        {
        }
        internal bool MatchesParameterName(Z.Expressions.CodeCompiler.CSharp.ParameterExpressionInfo info)
        {
            return info.Name == this.TargetParameter.Name;
        }
    }
    /// <summary>
    /// Shared criteria for one member search. SearchName and NameComparison drive every name
    /// predicate, and TypeArguments drives the arity check and generic construction. All must be
    /// set before the delegates built from this object run. Its several name predicates apply one
    /// test to member-cache keys, method-cache keys and MethodInfo names alike.
    /// </summary>
    private sealed class MemberLookup
    {
        public string SearchName;
        public System.StringComparison NameComparison;
        public System.Collections.Generic.List<System.Type> TypeArguments;
        public System.Func<System.Reflection.MethodInfo, bool> MethodPredicate;
        public MemberLookup()
        {
        }
        /// <summary>
        /// Uses the configured StringComparison, so with an ignore-case comparison the key
        /// "tostring" matches the search name "ToString".
        /// </summary>
        internal bool MatchesSearchNameKey(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MemberInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.SearchName, this.NameComparison);
        }
        internal bool MatchesSearchKeyEntry(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MemberInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.SearchName, this.NameComparison);
        }
        internal bool MatchesSearchMethodName(System.Reflection.MethodInfo method)
        {
            return string.Equals(method.Name, this.SearchName, this.NameComparison);
        }
        internal bool MatchesMethodName(System.Reflection.MethodInfo method)
        {
            return string.Equals(method.Name, this.SearchName, this.NameComparison);
        }
        internal bool HasSearchMethodName(System.Reflection.MethodInfo method)
        {
            return string.Equals(method.Name, this.SearchName, this.NameComparison);
        }
        internal bool MatchesCachedSearchName(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.SearchName, this.NameComparison);
        }
        internal bool MatchesCachedMethodKey(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.SearchName, this.NameComparison);
        }
        /// <summary>
        /// Non-generic methods fail at once. For a generic method, the number of generic arguments
        /// must equal the number of supplied type arguments. Example: a method with TSource and
        /// TResult passes only when TypeArguments holds two types.
        /// </summary>
        internal bool HasMatchingGenericArity(System.Reflection.MethodInfo method)
        {
            int isGeneric;
            if(method.IsGenericMethod)
            {
                isGeneric = 1;
            }
            else
            {
                isGeneric = 0;
            }
            return isGeneric == 1 && System.Linq.Enumerable.Count<System.Type>(method.GetGenericArguments()) == this.TypeArguments.Count;
        }
        /// <summary>
        /// Closes the method over TypeArguments in order. MakeGenericMethod throws when the method
        /// is not a generic method definition or when a type argument violates a constraint, so
        /// call it only on methods that passed HasMatchingGenericArity.
        /// </summary>
        internal System.Reflection.MethodInfo MakeSearchGenericMethod(System.Reflection.MethodInfo method)
        {
            return method.MakeGenericMethod(this.TypeArguments.ToArray());
        }
        internal bool IsSearchNamedMethod(System.Reflection.MethodInfo method)
        {
            return string.Equals(method.Name, this.SearchName, this.NameComparison);
        }
    }
    /// <summary>
    /// Matches cache keys against ExpectedKey but borrows NameComparison from Criteria. Criteria
    /// must be set first, and an alias is then compared with the same case rule as the main search
    /// name.
    /// </summary>
    private sealed class AliasLookup
    {
        public string ExpectedKey;
        public ApplicableMemberResolver.MemberLookup Criteria;
        public AliasLookup()
        {
        }
        internal bool MatchesExpectedKey(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MemberInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.ExpectedKey, this.Criteria.NameComparison);
        }
    }
    /// <summary>
    /// Holds a method name and type arguments. The arity test and generic construction work the
    /// same way as in MemberLookup, and MethodName is read by NameMatchFilter.
    /// </summary>
    private sealed class GenericMethodFilter
    {
        public string MethodName;
        public System.Collections.Generic.List<System.Type> GenericTypes;
        public GenericMethodFilter()
        {
        }
        internal bool HasMatchingArity(System.Reflection.MethodInfo method)
        {
            int isGeneric;
            if (method.IsGenericMethod)
            {
                isGeneric = 1;
            }
            else
            {
                isGeneric = 0;
            }
            return isGeneric == 1 && System.Linq.Enumerable.Count<System.Type>(method.GetGenericArguments()) == this.GenericTypes.Count;
        }
        /// <summary>
        /// Builds the closed method from GenericTypes in order. As in MemberLookup, it is valid
        /// only on a generic method definition whose arity matched.
        /// </summary>
        internal System.Reflection.MethodInfo MakeClosedGenericMethod(System.Reflection.MethodInfo method)
        {
            return method.MakeGenericMethod(this.GenericTypes.ToArray());
        }
    }
    /// <summary>
    /// Takes the target name from GenericFilter.MethodName and the case rule from its own
    /// Comparison, so both fields must be set before use.
    /// </summary>
    private sealed class NameMatchFilter
    {
        public System.StringComparison Comparison;
        public ApplicableMemberResolver.GenericMethodFilter GenericFilter;
        public NameMatchFilter()
        {
        }
        /// <summary>
        /// Compares the MethodInfo key's own Name. The cache-key predicates below compare the
        /// string key instead.
        /// </summary>
        internal bool MatchesMethodNameEntry(System.Collections.Generic.KeyValuePair<System.Reflection.MethodInfo, string> entry)
        {
            return string.Equals(entry.Key.Name, this.GenericFilter.MethodName, this.Comparison);
        }
        internal bool MatchesCacheKey(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.GenericFilter.MethodName, this.Comparison);
        }
        internal bool MatchesCachedName(System.Collections.Generic.KeyValuePair<string, System.Collections.Concurrent.ConcurrentDictionary<System.Reflection.MethodInfo, byte>> entry)
        {
            return string.Equals(entry.Key, this.GenericFilter.MethodName, this.Comparison);
        }
    }
    /// <summary>
    /// The chained assignment evaluates ValueExpression once and stores that one object as both
    /// ReplacementTarget and ReceiverExpression of the member.
    /// </summary>
    private sealed class CandidateBinder
    {
        public System.Linq.Expressions.Expression ValueExpression;
        public CandidateBinder()
        {
        }
        internal void AssignExpressions(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            member.ReceiverExpression = member.ReplacementTarget = this.ValueExpression;
        }
    }
    /// <summary>
    /// Compares Type objects by equality. A method inherited from a base class reports the base as
    /// DeclaringType and does not match a derived target. Members with no Method are rejected.
    /// </summary>
    private sealed class DeclaringTypeFilter
    {
        public System.Type DeclaringType;
        public DeclaringTypeFilter()
        {
        }
        internal bool MatchesDeclaringType(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            int hasMethod;
            if (member.Method != null)
            {
                hasMethod = 1;
            }
            else
            {
                hasMethod = 0;
            }
            return hasMethod == 1 && member.Method.DeclaringType == this.DeclaringType;
        }
    }
    private sealed class DuplicateParameterDetector
    {
        public System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter> Parameters;
        public DuplicateParameterDetector()
        {
        }
        /// <summary>
        /// The parameter is checked only when its Power is 0 and its value type equals its declared
        /// type exactly. It then reports true if any parameter in Parameters also has Power 0 and
        /// the same value type but a different declared type. Example: reference with value int and
        /// declared int, plus another entry with value int and declared long, gives true. The
        /// reference itself never counts, since its two types are equal.
        /// </summary>
        internal bool HasDuplicateParameter(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
        {
            ApplicableMemberResolver.ParameterComparer comparer = new ApplicableMemberResolver.ParameterComparer();
            comparer.Reference = parameter;
            if (comparer.Reference.Power == 0)
            {
                int isExactType;
                if (comparer.Reference.ValueType == comparer.Reference.MethodParameter.ParameterType)
                {
                    isExactType = 1;
                }
                else
                {
                    isExactType = 0;
                }
                if (isExactType == 1)
                {
                    return System.Linq.Enumerable.Any<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>(this.Parameters, new System.Func<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter, bool>(comparer.IsDifferentParameter));
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Holds the reference parameter that IsDifferentParameter compares each candidate against.
    /// </summary>
    private sealed class ParameterComparer
    {
        public Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter Reference;
        public ParameterComparer()
        {
        }
        /// <summary>
        /// Requires Power 0 and the same value type as Reference. It is true only when the declared
        /// parameter types then differ.
        /// </summary>
        internal bool IsDifferentParameter(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
        {
            if (parameter.Power == 0)
            {
                int sameValueType;
                if (parameter.ValueType == this.Reference.ValueType)
                {
                    sameValueType = 1;
                }
                else
                {
                    sameValueType = 0;
                }
                if (sameValueType == 1)
                {
                    return this.Reference.MethodParameter.ParameterType != parameter.MethodParameter.ParameterType;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Groups the paired candidates with a plain member list. ContainsMember scans Members linearly
    /// using each member's Equals.
    /// </summary>
    private sealed class CandidateGroups
    {
        public System.Collections.Generic.List<MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>>> Pairs;
        public System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember> Members;
        public CandidateGroups()
        {
        }
        internal bool ContainsMember(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember member)
        {
            return this.Members.Contains(member);
        }
    }
    /// <summary>
    /// ParameterIndex selects one argument position and is shared by CandidatePairFilter and
    /// ParameterTypeFilter. It must be below the parameter count of every pair it is applied to.
    /// </summary>
    private sealed class AmbiguityChecker
    {
        public int ParameterIndex;
        public ApplicableMemberResolver.CandidateGroups Context;
        public AmbiguityChecker()
        {
        }
        /// <summary>
        /// Reads the argument's value type at the shared index, not the declared parameter type.
        /// </summary>
        internal System.Type GetParameterValueType(MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> pair)
        {
            return pair.Parameter[this.ParameterIndex].ValueType;
        }
    }
    /// <summary>
    /// Compares each pair against one fixed Candidate at the index held by Checker.
    /// </summary>
    private sealed class CandidatePairFilter
    {
        public MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> Candidate;
        public ApplicableMemberResolver.AmbiguityChecker Checker;
        public CandidatePairFilter()
        {
        }
        /// <summary>
        /// True when this pair's declared parameter type at the index equals the Candidate's
        /// argument value type there. Power is not checked.
        /// </summary>
        internal bool HasMatchingParameterType(MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> pair)
        {
            return pair.Parameter[this.Checker.ParameterIndex].MethodParameter.ParameterType == this.Candidate.Parameter[this.Checker.ParameterIndex].ValueType;
        }
        /// <summary>
        /// Requires Power 0 on this pair's parameter. It is true when that declared type differs
        /// from the Candidate's value type at the same index.
        /// </summary>
        internal bool HasMismatchedValueType(MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> pair)
        {
            return pair.Parameter[this.Checker.ParameterIndex].Power == 0 && pair.Parameter[this.Checker.ParameterIndex].MethodParameter.ParameterType != this.Candidate.Parameter[this.Checker.ParameterIndex].ValueType;
        }
    }
    private sealed class ParameterTypeFilter
    {
        public System.Type ExpectedParameterType;
        public ApplicableMemberResolver.AmbiguityChecker IndexChecker;
        public ParameterTypeFilter()
        {
        }
        /// <summary>
        /// True only when, at the shared index, Power is 0 and both the declared type and the value
        /// type equal ExpectedParameterType. Example: expected int, declared int and value int
        /// gives true, but declared long with value int gives false.
        /// </summary>
        internal bool MatchesParameterTypes(MemberParameterPair<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember, System.Collections.Generic.List<Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter>> pair)
        {
            if (pair.Parameter[this.IndexChecker.ParameterIndex].Power == 0)
            {
                int sameParameterType;
                if (pair.Parameter[this.IndexChecker.ParameterIndex].MethodParameter.ParameterType == this.ExpectedParameterType)
                {
                    sameParameterType = 1;
                }
                else
                {
                    sameParameterType = 0;
                }
                if (sameParameterType == 1)
                {
                    return pair.Parameter[this.IndexChecker.ParameterIndex].ValueType == this.ExpectedParameterType;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Compares two indexer-style members by the types of their index parameters. Both Property
    /// values must be non-null and have more than index index parameters.
    /// </summary>
    private sealed class CandidatePair
    {
        public Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember First;
        public Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember Second;
        public CandidatePair()
        {
        }
        /// <summary>
        /// Compares the declared types of index parameter number index on First and Second.
        /// </summary>
        internal bool HasSameIndexParameterType(int index)
        {
            return this.First.Property.GetIndexParameters()[index].ParameterType == this.Second.Property.GetIndexParameters()[index].ParameterType;
        }
        /// <summary>
        /// Same comparison as HasSameIndexParameterType.
        /// </summary>
        internal bool IsSameIndexParameterType(int index)
        {
            return this.First.Property.GetIndexParameters()[index].ParameterType == this.Second.Property.GetIndexParameters()[index].ParameterType;
        }
    }
    /// <summary>
    /// Matches parameters by the name of their reflected MethodParameter. The comparison is
    /// case-sensitive, and both MethodParameter values must be non-null.
    /// </summary>
    private sealed class ParameterClosure
    {
        public Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter Target;
        public ParameterClosure()
        {
        }
        internal bool HasSameParameterName(Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter parameter)
        {
            return parameter.MethodParameter.Name == this.Target.MethodParameter.Name;
        }
    }
}
