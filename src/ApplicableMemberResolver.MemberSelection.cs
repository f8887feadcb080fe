/*
 * Chooses the member that a name in an evaluated expression binds to. ResolveMember gathers
 * candidates from the type and, when allowed, from instance methods and alias extension methods
 * registered on the outermost ExpressionScope. It binds each of these extra candidates to a
 * receiver expression taken from the scope. SelectBestMember checks every candidate against the
 * argument infos, keeps the valid ones and lets PickFirstCandidate rank them with BetterMember and
 * ChooseMostSpecific. A tie is then accepted as optional-applicable, marked ambiguous and
 * expandable for dynamic resolution, or raised as an eval exception.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using OverloadResolution = Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class ApplicableMemberResolver
{
    /// <summary>
    /// Resolves memberName on type, falling back to instance and alias extension methods registered
    /// on the outermost scope when nothing is found or when that scope forces instance methods to
    /// be included. replacementTarget is null unless the chosen member carries a bound expression.
    /// </summary>
    internal static OverloadResolution.ApplicableMember ResolveMember(ExpressionScope currentScope, System.Linq.Expressions.Expression leftExpression, System.Type type, string memberName, List<ParameterExpressionInfo> parameterExpressionInfoCollection, bool supportInstanceExtensionMethodResolution, List<System.Type> genericParameterList, SyntaxNode node, out System.Linq.Expressions.Expression replacementTarget)
    {
        // The filter carries the name and the explicit type arguments, so the later name match,
        // arity check and generic closing all read the same values.
        var genericMethodFilter = new GenericMethodFilter();
        genericMethodFilter.MethodName = memberName;
        genericMethodFilter.GenericTypes = genericParameterList;
        // The out parameter is set on every path and stays null unless the chosen member has a
        // ReplacementTarget.
        replacementTarget = null;

        var applicableMemberList = GetApplicableMethods(currentScope, type, genericMethodFilter.MethodName, supportInstanceExtensionMethodResolution, genericMethodFilter.GenericTypes);

        // The fallback runs only when the caller allows instance extension resolution, and then
        // either when the type yielded nothing or when the outermost scope forces registered
        // instance methods in beside the type's own members.
        if ((applicableMemberList.Count == 0 || currentScope.outermostScope.ForceIncludeInstanceMethodFromParameter) && supportInstanceExtensionMethodResolution)
        {
            var nameMatchFilter = new NameMatchFilter();
            nameMatchFilter.GenericFilter = genericMethodFilter;
            // Name matching follows the outermost scope's BindingFlags, so "foo" matches "Foo"
            // only when IgnoreCase is set.
            nameMatchFilter.Comparison = currentScope.outermostScope.BindingFlags.HasFlag(BindingFlags.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // Each matching entry is projected to its key, which is also the key used to look up
            // the receiver name further down.
            var instanceMethodList = currentScope.outermostScope.InstanceMethods.Where(nameMatchFilter.MatchesMethodNameEntry).Select(DelegateCache.CachedDelegates.GetMethodKey).ToList();

            // names holds the distinct receivers found for alias extension methods: one is used as
            // the receiver name, and a second one throws.
            var names = new System.Collections.Generic.HashSet<string>();
            System.Linq.Expressions.ParameterExpression parameterExpression = null;

            // Alias extension methods are searched only when nothing matched so far and no static
            // type is known for the receiver.
            if (applicableMemberList.Count == 0 && instanceMethodList.Count == 0 && type == null)
            {
                // Candidates come from both alias registries of the outermost scope, filtered by
                // the same name comparison.
                var extensionMethodList = currentScope.outermostScope.AliasExtensionMethods.Where(nameMatchFilter.MatchesCacheKey).Select(DelegateCache.CachedDelegates.SelectCachedMethods).SelectMany(DelegateCache.CachedDelegates.AsMethodCollection).ToList();
                extensionMethodList.AddRange(currentScope.outermostScope.AliasExtensionMethodsScope.Where(nameMatchFilter.MatchesCachedName).Select(DelegateCache.CachedDelegates.GetCachedMethodKeys).SelectMany(DelegateCache.CachedDelegates.ToMethodEnumerable).ToList());

                if (extensionMethodList.Count > 0)
                {
                    var scope = currentScope;
                    // Climbs parent scopes until one uses lazy lookup or the next parent would be
                    // the outermost scope.
                    while (!scope.UseLazyLookup && scope != null && scope.parentScope != currentScope.outermostScope)
                    {
                        scope = scope.parentScope;
                    }

                    foreach (var extensionMethod in extensionMethodList)
                    {
                        var parameterList = extensionMethod.GetParameters();
                        // A method whose first parameter accepts the lazy scope parameter's type
                        // is bound to that parameter.
                        if (scope.UseLazyLookup && parameterList.Length > 0 && parameterList[0].ParameterType.IsAssignableFrom(scope.ScopeParameter.Type))
                        {
                            parameterExpression = scope.ScopeParameter;
                            instanceMethodList.Add(extensionMethod);
                            if (!names.Contains(scope.ScopeParameter.Name))
                                names.Add(scope.ScopeParameter.Name);

                            // After a match on the scope parameter the lazy-variable check below
                            // is skipped for this method.
                            if (names.Count <= 1)
                                continue;

                            throw ErrorMessages.CreateEvalException("Oops! An ambiguous extension method has been found. We cannot resolve the current expression.", node);
                        }

                        // Otherwise lazy variables whose key starts with "{" are tried as
                        // receivers, matched on the type of their expression.
                        foreach (var variable in currentScope.outermostScope.lazyVariables)
                        {
                            if (variable.Key.StartsWith("{"))
                            {
                                var expression = variable.Value.Value;
                                if (expression != null && parameterList.Length > 0 && parameterList[0].ParameterType.IsAssignableFrom(expression.Type))
                                {
                                    instanceMethodList.Add(extensionMethod);
                                    if (!names.Contains(variable.Key))
                                        names.Add(variable.Key);

                                    // With two such variables "{a}" and "{b}" both assignable to
                                    // the first parameter, names reaches two and resolution fails
                                    // as ambiguous.
                                    if (names.Count > 1)
                                    {
                                        throw ErrorMessages.CreateEvalException("Oops! An ambiguous extension method has been found. We cannot resolve the current expression.", node);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            var hasExplicitTypeArguments = false;
            // Explicit type arguments keep only methods that HasMatchingArity accepts, closed by
            // MakeClosedGenericMethod.
            if (genericMethodFilter.GenericTypes != null && genericMethodFilter.GenericTypes.Count > 0)
            {
                hasExplicitTypeArguments = true;
                instanceMethodList = instanceMethodList.Where(genericMethodFilter.HasMatchingArity).Select(genericMethodFilter.MakeClosedGenericMethod).ToList();
            }

            // Every remaining method becomes a candidate with no property and the current scope.
            var applicableMemberInnerList = new List<OverloadResolution.ApplicableMember>();
            foreach (var instanceMethod in instanceMethodList)
            {
                applicableMemberInnerList.Add(new OverloadResolution.ApplicableMember()
                {
                    Member = instanceMethod,
                    Method = instanceMethod,
                    Property = null,
                    Scope = currentScope
                });
            }

            if (instanceMethodList.Count > 0)
            {
                var candidateBinder = new CandidateBinder();
                // The receiver name is the single collected name if there is one; otherwise it
                // comes from the registry entry of the first method. The list then holds closed
                // methods when type arguments were given, so the lookup uses their generic
                // definition.
                var resultMemberName = names.Count == 1 ? names.First() : hasExplicitTypeArguments ? currentScope.outermostScope.InstanceMethods[instanceMethodList[0].GetGenericMethodDefinition()] : currentScope.outermostScope.InstanceMethods[instanceMethodList[0]];
                // When the name gives no value expression, the lazy scope parameter found above is
                // used instead.
                candidateBinder.ValueExpression = currentScope.outermostScope.GetValueExpressionOrNull(currentScope, resultMemberName, false);
                if (candidateBinder.ValueExpression == null && parameterExpression != null)
                    candidateBinder.ValueExpression = parameterExpression;

                // All candidates share the one receiver chosen from the first method's entry.
                applicableMemberInnerList.ForEach(candidateBinder.AssignExpressions);
            }

            applicableMemberList.AddRange(applicableMemberInnerList);
        }

        // lenient is false, so a failed selection throws except for object and ExpandoObject.
        var applicableMember = SelectBestMember(currentScope, leftExpression, type, genericMethodFilter.MethodName, parameterExpressionInfoCollection, node, applicableMemberList, false);
        if (applicableMember != null && applicableMember.ReplacementTarget != null)
        {
            replacementTarget = applicableMember.ReplacementTarget;
        }

        return applicableMember;
    }

    internal static OverloadResolution.ApplicableMember SelectBestMember(ExpressionScope currentScope, System.Linq.Expressions.Expression leftExpression, System.Type declaringType, string memberName, List<ParameterExpressionInfo> parameterExpressionInfoCollection, SyntaxNode node, List<OverloadResolution.ApplicableMember> applicableMemberList, bool lenient = false)
    {
        OverloadResolution.ApplicableMember applicableMember = null;
        var applicableMemberCandidateList = new List<OverloadResolution.ApplicableMember>();
        foreach (var item in applicableMemberList)
        {
            // A candidate's own ReceiverExpression, set for the fallback candidates, takes
            // precedence over the left expression.
            var checkedMember = CheckApplicableMember(currentScope, item.ReceiverExpression ?? leftExpression, item, parameterExpressionInfoCollection);
            if (checkedMember != null && checkedMember.IsValid)
                applicableMemberCandidateList.Add(checkedMember);
        }

        // A single valid candidate skips ranking; zero or several go to PickFirstCandidate, which
        // returns null for an empty list.
        if (applicableMemberCandidateList.Count == 1)
            applicableMember = applicableMemberCandidateList[0];
        else
            applicableMember = PickFirstCandidate(applicableMemberCandidateList, false);

        if (applicableMember == null)
        {
            // For object and ExpandoObject a null result is returned even when not lenient.
            if (declaringType == typeof(object) || declaringType == typeof(ExpandoObject))
                return null;

            if (!lenient)
                throw ErrorMessages.CreateEvalException("Oops! No applicable member has been found for the expression", node);

            return null;
        }

        // A tie is only handled here when it is not already marked ambiguous and the call is not
        // lenient.
        if (applicableMember.IsTied && !applicableMember.IsAmbiguous && !lenient)
        {
            var declaringTypeFilter = new DeclaringTypeFilter();
            declaringTypeFilter.DeclaringType = applicableMember.Method != null ? applicableMember.Method.DeclaringType : null;

            // When some argument has a resolvable value and every candidate is declared on the
            // winner's declaring type, the tie is accepted as optional-applicable.
            if (parameterExpressionInfoCollection.Any(DelegateCache.CachedDelegates.HasResolvableValue) && applicableMemberCandidateList.All(declaringTypeFilter.MatchesDeclaringType))
            {
                applicableMember.IsOptionalApplicable = true;
                return applicableMember;
            }

            // If dynamic resolution is enabled and any parameter passes IsAssignableParameter, the
            // member is returned ambiguous and expandable instead of failing.
            if (!currentScope.outermostScope.DisableDynamicResolution && applicableMember.Parameters.Any(DelegateCache.CachedDelegates.IsAssignableParameter))
            {
                applicableMember.IsAmbiguous = true;
                applicableMember.IsExpandable = true;
                return applicableMember;
            }

            // Any other tie is reported with the member name.
            throw ErrorMessages.CreateEvalException(string.Format("Oops! Ambiguous match found for: '{0}'", memberName), node);
        }

        return applicableMember;
    }

    internal static OverloadResolution.ApplicableMember PickFirstCandidate(List<OverloadResolution.ApplicableMember> applicableMemberList, bool skipMostSpecific = false)
    {
        // The list is sorted into a new list, so the caller's list keeps its order.
        applicableMemberList = applicableMemberList.OrderByDescending(DelegateCache.CachedDelegates.GetMemberSignature).ToList();
        if (applicableMemberList.Count == 0)
        {
            return null;
        }

        // Skipped candidates are removed only when at least one candidate is not excluded.
        if (applicableMemberList.Any(DelegateCache.CachedDelegates.IsNotExcluded))
        {
            applicableMemberList = applicableMemberList.Where(DelegateCache.CachedDelegates.IsNotSkipped).ToList();
        }

        var applicableMember = applicableMemberList[0];

        // With candidates A, B and C the fold computes BetterMember(BetterMember(A, B), C).
        for (var i = 1; i < applicableMemberList.Count; i++)
        {
            applicableMember = BetterMember(applicableMember, applicableMemberList[i]);
        }

        // When the fold left a winner not flagged as tied, it is compared again with every other
        // candidate. It takes the IsTied flag from the first comparison that prefers a different
        // member, and the loop stops once the flag is set.
        if (!applicableMember.IsTied)
        {
            for (var i = 0; i < applicableMemberList.Count; i++)
            {
                if (applicableMember != applicableMemberList[i])
                {
                    var betterMember = BetterMember(applicableMember, applicableMemberList[i]);
                    if (applicableMember != betterMember)
                        applicableMember.IsTied = betterMember.IsTied;

                    if (applicableMember.IsTied)
                        break;
                }
            }
        }

        // ChooseMostSpecific gets the final say unless the caller asks to skip it.
        if (!skipMostSpecific)
        {
            applicableMember = ChooseMostSpecific(applicableMemberList, applicableMember);
        }

        return applicableMember;
    }
}
