/*
 * Collects candidate members for overload resolution within an expression scope.
 * GetApplicableProperties gathers indexers, and FindBestMember narrows them through
 * CheckApplicableMember and PickFirstCandidate. GetApplicableMethods gathers methods by name from
 * several places: the target type or its interfaces, alias static members and extension methods
 * registered on the outermost scope, object's own methods as a fallback, and global method
 * variables. Every candidate is wrapped in an ApplicableMember that carries the scope it was found
 * in. Name matching honours the IgnoreCase flag in the outermost scope's BindingFlags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class ApplicableMemberResolver
{
    /// <summary>
    /// Only properties with index parameters (indexers) are kept. For an interface, each interface
    /// from GetAllInterfaces is searched, because Type.GetProperties on an interface does not
    /// return members it inherits from other interfaces.
    /// </summary>
    internal static List<ApplicableMember> GetApplicableProperties(ExpressionScope scope, Type type, bool isStatic)
    {
        var properties = new List<PropertyInfo>();
        if (type.IsInterface)
        {
            foreach (var item in ReflectionHelper.GetAllInterfaces(type))
                properties.AddRange(item.GetProperties().Where(property => property.GetIndexParameters().Length > 0).ToList());
        }
        else
        {
            properties = type.GetProperties().Where(property => property.GetIndexParameters().Length > 0).ToList();
        }

        var applicableMembers = new List<ApplicableMember>();

        foreach (var property in properties)
        {
            // Member and Property point to the same PropertyInfo, and Method stays null, so
            // callers can tell indexer candidates from method candidates.
            var applicableMember = new ApplicableMember
            {
                Member = property,
                Method = null,
                Property = property,
                Scope = scope
            };

            applicableMembers.Add(applicableMember);
        }
        return applicableMembers;
    }

    /// <summary>
    /// A null type means an unqualified call, which is resolved only against scope-level aliases.
    /// Otherwise the type's own methods are combined with registered extension methods. When
    /// typeArguments is given, the list is narrowed to closed generic methods.
    /// </summary>
    internal static List<ApplicableMember> GetApplicableMethods(ExpressionScope scope, Type type, string memberName, bool isStaticCall, List<Type> typeArguments)
    {
        var methodsInfos = new List<MethodInfo>();

        // If IgnoreCase is set in the outermost scope's BindingFlags, a call written as "tostring"
        // matches a method named "ToString"; otherwise the case must match exactly.
        var stringComparison = (scope.outermostScope.BindingFlags & BindingFlags.IgnoreCase) == BindingFlags.IgnoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        if (type == null)
        {
            // The values' Keys may hold members other than methods, so OfType keeps only the
            // MethodInfo entries.
            methodsInfos = scope.outermostScope.AliasStaticMembers
                .Where(x => string.Equals(x.Key, memberName, stringComparison))
                .Select(x => x.Value.Keys)
                .SelectMany(x => x.OfType<MethodInfo>())
                .ToList();

            methodsInfos.AddRange(
                scope.outermostScope.AliasStaticMembersScope
                    .Where(x => string.Equals(x.Key, memberName, stringComparison))
                    .Select(x => x.Value.Keys)
                    .SelectMany(x => x.OfType<MethodInfo>())
                    .ToList());

            // The AliasNames fallback runs only when neither alias dictionary matched. Its lookup
            // uses the dictionary's own key comparer rather than stringComparison, and only
            // AliasStaticMembers is searched under the resolved alias name.
            if (methodsInfos.Count == 0)
            {
                string aliasName;
                if (scope.outermostScope.AliasNames.TryGetValue(memberName, out aliasName))
                {
                    methodsInfos = scope.outermostScope.AliasStaticMembers
                        .Where(x => string.Equals(x.Key, aliasName, stringComparison))
                        .Select(x => x.Value.Keys)
                        .SelectMany(x => x.OfType<MethodInfo>())
                        .ToList();
                }
            }

        }
        else
        {
            // Interface methods are gathered from each interface in GetAllInterfaces, as with
            // properties; for a static call, static methods of the type itself
            // are searched instead.
            if (type.IsInterface && isStaticCall == false)
            {
                foreach (var item in ReflectionHelper.GetAllInterfaces(type))
                    methodsInfos.AddRange(item.GetMethods(BindingFlags.Instance | scope.outermostScope.BindingFlags).Where(x => string.Equals(x.Name, memberName, stringComparison)).ToList());
            }
            else
                methodsInfos = isStaticCall ? type.GetMethods(BindingFlags.Static | scope.outermostScope.BindingFlags).Where(x => string.Equals(x.Name, memberName, stringComparison)).ToList()
                    : type.GetMethods(BindingFlags.Instance | scope.outermostScope.BindingFlags).Where(x => string.Equals(x.Name, memberName, stringComparison)).ToList();

            // Extension methods whose name matches are added without checking their first
            // parameter against type. Whether they apply is left to the later applicability check.
            methodsInfos.AddRange(
                scope.outermostScope.AliasExtensionMethods
                    .Where(x => string.Equals(x.Key, memberName, stringComparison))
                    .Select(x => x.Value.Keys)
                    .SelectMany(x => x)
                    .ToList());

            methodsInfos.AddRange(
                scope.outermostScope.AliasExtensionMethodsScope
                    .Where(x => string.Equals(x.Key, memberName, stringComparison))
                    .Select(x => x.Value.Keys)
                    .SelectMany(x => x)
                    .ToList());
        }

        // Overrides are mapped to their base definition and repeats are dropped, so a method and
        // its override, or a static method also registered as an extension, give one candidate.
        methodsInfos = methodsInfos.Select(x => x.IsVirtual ? x.GetBaseDefinition() : x).Distinct().ToList();

        // This filter runs after the base-definition mapping. With one type argument int, a
        // generic Foo<T> becomes Foo<int>, while a non-generic Foo or a Foo<T1,T2> is dropped.
        if (typeArguments != null)
            methodsInfos = methodsInfos
                .Where(x => x.IsGenericMethodDefinition && x.GetGenericArguments().Length == typeArguments.Count)
                .Select(x => x.MakeGenericMethod(typeArguments.ToArray()))
                .ToList();

        // The fallback applies only when nothing else matched. GetMethods on an interface type
        // omits object's members, so this is what lets a call such as ToString resolve on an
        // interface-typed value.
        if (methodsInfos.Count == 0 && type != null && typeof(object).IsAssignableFrom(type))
            methodsInfos.AddRange(typeof(object).GetMethods(BindingFlags.Instance | scope.outermostScope.BindingFlags).Where(x => string.Equals(x.Name, memberName, stringComparison)).ToList());

        var applicableMembers = new List<ApplicableMember>();

        foreach (var method in methodsInfos)
        {
            var applicableMember = new ApplicableMember
            {
                Member = method,
                Method = method,
                Property = null,
                Scope = scope
            };

            applicableMembers.Add(applicableMember);
        }

        // Global method variables are matched by exact dictionary key, without the case rule
        // above, and each candidate carries the stored expression in GlobalVariableTarget.
        if (isStaticCall)
        {
            {
                Tuple<List<MethodInfo>, Expression> list;
                // Item1 holds the methods stored under the name, and Item2 holds the expression
                // that those methods are invoked on.
                if (scope.outermostScope.AliasGlobalMethodVariables.TryGetValue(memberName, out list))
                {
                    foreach (var x in list.Item1)
                    {
                        var applicableMember = new ApplicableMember
                        {
                            Member = x,
                            Method = x,
                            Property = null,
                            Scope = scope,
                            GlobalVariableTarget = list.Item2
                        };

                        applicableMembers.Add(applicableMember);
                    }
                }
            }
        }
        return applicableMembers;
    }

    /// <summary>
    /// Only indexers are considered here. Each one is tested by CheckApplicableMember against the
    /// argument list, and only candidates it returns as valid are kept.
    /// </summary>
    internal static ApplicableMember FindBestMember(ExpressionScope scope, Expression source, Type type, List<ParameterExpressionInfo> parameters, bool isStatic, SyntaxNode node)
    {
        var members = GetApplicableProperties(scope, type, isStatic);

        ApplicableMember result = null;

        var applicableMembers = new List<ApplicableMember>();
        foreach (var member in members)
        {
            var applicableMember = CheckApplicableMember(scope, source, member, parameters);

            if (applicableMember != null && applicableMember.IsValid)
            {
                applicableMembers.Add(applicableMember);
            }
        }

        // A single valid candidate is returned directly, without calling PickFirstCandidate.
        if (applicableMembers.Count == 1)
        {
            result = applicableMembers[0];
        }
        else
        {
            // With zero or several valid candidates, the choice is left to PickFirstCandidate,
            // called with false.
            result = PickFirstCandidate(applicableMembers, false);
        }
        return result;
    }
}
