using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class ApplicableMemberResolver
{
    private sealed partial class DelegateCache
    {
        internal static readonly DelegateCache CachedDelegates = new DelegateCache();
    }

    /// <summary>
    /// Compares two parameters when an argument was lifted to Nullable&lt;T&gt; for at least one of
    /// them: a parameter that takes the argument exactly beats one that lifts it. Returns null when
    /// this rule does not decide.
    /// </summary>
    internal static ApplicableMember PickBetterNullableMember(ApplicableMember a, ApplicableMemberParameter parameterA, ApplicableMember b, ApplicableMemberParameter parameterB)
    {
        if (parameterA.IsNullableParameter == parameterB.IsNullableParameter)
        {
            return null;
        }

        var exactParameter = parameterA.IsNullableParameter ? parameterB : parameterA;

        if (exactParameter.Power != 0)
        {
            return null;
        }

        return parameterA.IsNullableParameter ? b : a;
    }
}
