/*
 * Picks the method to call on a runtime value from a list of plain methods and a list of extension
 * methods. Each MethodInfo is wrapped in an ApplicableMember and tested by IsApplicableDynamic:
 * plain methods as they are, extension methods with the value inserted as the first argument.
 * Candidates that pass and are still IsValid are pooled. A single candidate wins outright;
 * otherwise ApplicableMemberResolver.PickFirstCandidate chooses. A missing winner throws, except
 * for a value whose runtime type is exactly object or ExpandoObject, where null is returned.
 */
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

/// <summary>(Experimental).A helper class used internally by the library.This method can be changed or removed anytime.</summary>
/// <seealso cref="System.Object" />
internal class DynamicOverloadResolver
{
    #region Members

    /// <summary>(Experimental).Dynamics the better member.</summary>
    /// <param name="methodList">The method list.</param>
    /// <param name="methodExtensionList">The method extension list.</param>
    /// <param name="value">The value.</param>
    /// <param name="name">The name.</param>
    /// <param name="argTypeList">The argument type list.</param>
    /// <returns>ApplicableMember.</returns>
    internal static ApplicableMember DynamicBetterMember
     (System.Collections.Generic.List<System.Reflection.MethodInfo> methodList, System.Collections.Generic.List<System.Reflection.MethodInfo> methodExtensionList, object value, string name, System.Collections.Generic.List<ParameterExpressionInfo> argTypeList)
    {
        // value must not be null, because GetType on a null reference throws
        // NullReferenceException.
        System.Type valueType = value.GetType();
        System.Collections.Generic.List<ApplicableMember> applicableMemberList, applicableMemberExtensionList;
        ApplicableMember betterMember = null;

        applicableMemberList = new System.Collections.Generic.List<ApplicableMember>();
        applicableMemberExtensionList = new System.Collections.Generic.List<ApplicableMember>();

        foreach (System.Reflection.MethodInfo methodInfo in methodList)
        {
            var applicableMember = new ApplicableMember() { Member = methodInfo, Method = methodInfo, Property = null };
            applicableMemberList.Add(applicableMember);
        }

        foreach (System.Reflection.MethodInfo methodInfo in methodExtensionList)
        {
            var applicableMember = new ApplicableMember() { Member = methodInfo, Method = methodInfo, Property = null };
            applicableMemberExtensionList.Add(applicableMember);
        }

        System.Collections.Generic.List<ApplicableMember> memberApplicable = new System.Collections.Generic.List<ApplicableMember>();
        foreach (var member in applicableMemberList)
        {
            // IsApplicableDynamic returns null for a rejected member, so both the null check and
            // the IsValid flag must pass before the candidate is kept.
            var itemApplicable = IsApplicableDynamic(false, member, argTypeList, value);
            if (itemApplicable != null)
            {
                if (itemApplicable.IsValid)
                {
                    memberApplicable.Add(itemApplicable);
                }
            }
        }

        foreach (var member in applicableMemberExtensionList)
        {
            // Same test with extension mode on, so a method marked with ExtensionAttribute gets
            // the value as its receiver argument.
            var itemApplicable = IsApplicableDynamic(true, member, argTypeList, value);
            if (itemApplicable != null)
            {
                if (itemApplicable.IsValid)
                {
                    memberApplicable.Add(itemApplicable);
                }
            }
        }

        // With one survivor the resolver is skipped; with zero or several, PickFirstCandidate
        // decides, and a null result falls to the check below.
        if (memberApplicable.Count == 1)
        {
            betterMember = memberApplicable[0];
        }
        else
        {
            betterMember = ApplicableMemberResolver.PickFirstCandidate(memberApplicable, false);
        }

        if(betterMember == null)
        {
            var objectType = typeof(global::System.Object);
            var expandoObjectType = typeof(global::System.Dynamic.ExpandoObject);

            // The comparison is exact, so only a bare object or an ExpandoObject returns null;
            // every other runtime type, including types derived from them, throws.
            if (valueType != objectType && valueType != expandoObjectType)
            {
               throw new System.Exception("Oops! A general error occurred in the DynamicBetterMember. No better member has been found.");
            }

            return null;
        }

        // A tied pick throws unless the resolver also marked it IsAmbiguous.
        if (betterMember.IsTied)
        {
            if (betterMember.IsAmbiguous == false)
            {
                throw new System.Exception("Oops! A general error occurred in the DynamicBetterMember. The better member is ambiguous.");
            }
        }

        return betterMember;
    }

    /// <summary>(Experimental).Checks whether a member is applicable to the dynamic arguments.</summary>
    /// <param name="isExtensionCall">Whether the member is tried as an extension method.</param>
    /// <param name="member">The member.</param>
    /// <param name="argTypeList">The argument type list.</param>
    /// <param name="value">The value.</param>
    /// <returns>The member if it is applicable; otherwise, <c>null</c>.</returns>
    public static ApplicableMember IsApplicableDynamic(bool isExtensionCall, ApplicableMember member, System.Collections.Generic.List<ParameterExpressionInfo> argTypeList, object value)
    {
        // Both conditions are needed: a method taken from the extension list that lacks
        // ExtensionAttribute is treated as plain, and no receiver is inserted for it.
        bool isExtension = isExtensionCall && member.Member.IsDefined(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false);
        // Only open generic method definitions count, so a closed generic method is treated as
        // Normal and skips inference.
        bool isGeneric = member.Method != null && member.Method.IsGenericMethod && member.Method.IsGenericMethodDefinition;

        // Kind is stored on the shared member object and later read through IsExtensionMember,
        // even when the member is rejected below.
        member.Kind = isExtension && isGeneric
            ? ApplicableMemberKind.ExtensionGeneric
            : isExtension
                ? ApplicableMemberKind.Extension
                : isGeneric
                    ? ApplicableMemberKind.Generic
                    : ApplicableMemberKind.Normal;

        if (isExtension)
        {
            // Copy first: the same argTypeList is passed for every candidate, so inserting into it
            // directly would pile up one extra receiver per extension method tried.
            argTypeList = new System.Collections.Generic.List<ParameterExpressionInfo>(argTypeList);
            // The receiver goes in as a constant expression of the runtime value, ahead of the
            // caller's arguments.
            argTypeList.Insert(0, new ParameterExpressionInfo() { Value = System.Linq.Expressions.Expression.Constant(value) });
        }

        // Matching, generic inference and binding run in this order, and each needs the previous
        // step to have succeeded; the first failure rejects the member with null.
        if (!ApplicableMemberResolver.MatchArguments(member, argTypeList))
        {
            return null;
        }

        if (isGeneric)
        {
            if (!ApplicableMemberResolver.InferGenericArguments(member, true))
            {
                return null;
            }
        }

        if (!ApplicableMemberResolver.TryBindArguments(member, true))
        {
            return null;
        }

        return member;
    }
    #endregion
}
