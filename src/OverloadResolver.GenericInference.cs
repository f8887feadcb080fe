/*
 * Infers the type arguments of a generic candidate method from the call's argument types and
 * closes the method. MakeGenericCandidate builds one GenericInferenceState per type parameter.
 * MatchGenericParameters then either fills each state directly or queues lambda nodes whose return
 * type decides it. InferAllTypeArguments settles the queued states before MakeGenericMethod runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Z.Expressions.CodeAnalysis;

internal static partial class OverloadResolver {
    internal class GenericInferenceState
    {
        internal MemberCallContext Candidate;
        internal string ParameterName;
        /// <summary>
        /// For an extension method the receiver type comes first, so indices match the full
        /// parameter list.
        /// </summary>
        internal Type[] ArgumentTypes;
        internal int ArgumentIndex;
        internal Type InferredType;
        /// <summary>
        /// ConstantNodes and DelegateTypes are parallel: entry k pairs a lambda syntax node with
        /// the Func type of the parameter it was passed to.
        /// </summary>
        internal List<SyntaxNode> ConstantNodes = new List<SyntaxNode>();
        internal List<Type> DelegateTypes = new List<Type>();
    }
}

internal static partial class OverloadResolver {
    internal static MethodInfo MakeGenericCandidate(MemberCallContext self, Type[] argumentTypeList) {
        var genericMethodArgInfo = new List<GenericInferenceState>();
        var genericArguments = self.Method.GetGenericArguments();
        for (var index = 0; index < genericArguments.Length; index++) {
            var item = genericArguments[index];

            var genericInfo = new GenericInferenceState {
                Candidate = self,
                ParameterName = item.Name,
                ArgumentTypes = argumentTypeList
            };
            genericMethodArgInfo.Add(genericInfo);
            MatchGenericParameters(self.Method, genericInfo);

            // We need an info in the arguments otherwise we cannot use the function
            if (genericInfo.InferredType == null && genericInfo.ConstantNodes.Count == 0) {
                return null;
            }
        }

        // For Select on a List<int> with a lambda, TSource is inferred directly and TResult is
        // queued, so only this step can fill TResult.
        if (genericMethodArgInfo.Any(x => x.InferredType == null && x.ConstantNodes.Count > 0)) {
            InferAllTypeArguments(genericMethodArgInfo);
        }

        if (genericMethodArgInfo.Any(x => x.InferredType == null)) {
            return null;
        }

        // The order follows GetGenericArguments, which is the order MakeGenericMethod expects.
        var array = genericMethodArgInfo.Select(x => x.InferredType).ToArray();
        return self.Method.MakeGenericMethod(array);
    }
}
