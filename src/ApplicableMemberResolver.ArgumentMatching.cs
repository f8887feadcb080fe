/*
 * Matches a call's arguments to the parameters of a candidate method or indexer, and infers method
 * type arguments from lambda arguments. MatchArguments walks positional arguments and parameters
 * together. It hands a trailing params parameter to MatchExpandableArguments, hands the first
 * named argument to MatchNamedArguments, and passes omitted trailing parameters to
 * AddRemainingParameters. Each of these appends one ApplicableMemberParameter per parameter and
 * signals failure by clearing applicableMember.IsValid. InferGenericParameterTypes works over such
 * parameter records. For a Func parameter whose input types are known, it compiles the lambda
 * syntax held in the argument, records the lambda's return type on the matching generic argument,
 * and swaps in the compiled lambda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


using System.Linq.Expressions;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;
using Z.Expressions.CodeCompiler.CSharp;


internal partial class ApplicableMemberResolver
{
    /// <summary>
    /// Fills in generic arguments named by a Func parameter's return slot. It does this only when
    /// every input slot already has a known type. A return slot that is already set, or an unknown
    /// input, leaves that parameter untouched for this call. A return or input slot that names no
    /// listed generic argument marks the candidate invalid.
    /// </summary>
    internal static void InferGenericParameterTypes(ApplicableMember applicableMember, Type[] methodParameterGenericArgumentTypes, List<ApplicableMemberParameter> applicableMemberParameters, List<ApplicableMemberGenericArgument> applicableMemberGenericArguments, bool rejectLambdas)
    {
        foreach (ApplicableMemberParameter applicableMemberParameter in applicableMemberParameters)
        {
            var t = applicableMemberParameter.MethodParameter.ParameterType;
            // An Expression<Func<...>> parameter is unwrapped to its Func so both shapes are
            // inferred the same way.
            if (t.Name.StartsWith("Expression`")) t = ReflectionHelper.GetGenericArgumentsOf(t)[0];
            if (t.Name.StartsWith("Func`"))
            {
                // Expanded (params) form: only the first supplied value is compiled and replaced.
                if (applicableMemberParameter.FormExpandableValueExpressions != null)
                {
                    var arg = applicableMemberParameter.FormExpandableValueExpressions.First();
                    var types = ReflectionHelper.GetGenericArgumentsOf(t);
                    var last = types.Last();
                    // The Func's last type argument is its return type, matched to a generic
                    // argument by name. For Func<T, TResult>, it looks up "TResult".
                    var genericArgument = applicableMemberGenericArguments.Find(x => x.Name == last.Name);
                    if (genericArgument == null) { applicableMember.IsValid = false; return; }
                    // The return type is already inferred, so the lambda is not recompiled.
                    if (genericArgument.Type != null) continue;

                    var typeArgumentCorrect = true;
                    var methodParameterGenericArgumentTypeList = new List<Type>();
                    // Every type argument but the last is a lambda input. Each must resolve to a
                    // known type before the lambda can be compiled.
                    for (var i = 0; i < types.Length - 1; i++)
                    {
                        var methodParameterGenericArgumentType = types[i];
                        var inputArgument = applicableMemberGenericArguments.Find(x => x.Name == methodParameterGenericArgumentType.Name);
                        if (inputArgument == null) { applicableMember.IsValid = false; break; }
                        if (inputArgument.Type == null) typeArgumentCorrect = false;
                        methodParameterGenericArgumentTypeList.Add(inputArgument.Type);
                    }
                    // An input type is still unknown, so inference for this parameter is skipped
                    // and its generic argument stays null.
                    if (!typeArgumentCorrect) continue;

                    // The argument is a constant wrapping the lambda's syntax node rather than a
                    // compiled expression.
                    var value = ((ConstantExpression)arg).Value;
                    // When lambdas are rejected, a lambda argument is not compiled, so the
                    // candidate is rejected instead.
                    if (rejectLambdas) { applicableMember.IsValid = false; return; }

                    try
                    {
                        // Compiles the lambda against the resolved input types, letting the return
                        // type be inferred from its body.
                        var newArg = ConstantFolder.BuildLambdaWithInferredReturn(applicableMember.Scope, applicableMemberParameter, (SyntaxNode)value, methodParameterGenericArgumentTypeList);
                        genericArgument.Type = ReflectionHelper.GetGenericArgumentsOf(newArg.Type).Last(); // lambda
                        applicableMemberParameter.FormExpandableValueExpressions[0] = newArg;
                    }
                    catch (Exception) { applicableMember.IsValid = false; return; }
                }
                // Normal form: the single argument is compiled. Here the return slot and the input
                // slots may also be generic instances or concrete types.
                if (applicableMemberParameter.FormNormalValueExpression != null)
                {
                    var types = ReflectionHelper.GetGenericArgumentsOf(t);
                    var last = types.Last();

                    var flagEnumerable = false;
                    var genericArgument = applicableMemberGenericArguments.Find(x => x.Name == last.Name);
                    // The return slot is not itself a generic argument but a generic instance such
                    // as IEnumerable<TResult>, so its first type argument is looked up instead.
                    if (genericArgument == null && ReflectionHelper.IsGenericInstance(last))
                    {
                        genericArgument = applicableMemberGenericArguments.Find(x => x.Name == ReflectionHelper.GetGenericArgumentsOf(last)[0].Name);
                        flagEnumerable = true;
                    }


                    if (genericArgument == null) { applicableMember.IsValid = false; return; }
                    if (genericArgument.Type != null) continue;

                    var typeArgumentCorrect = true;
                    var methodParameterGenericArgumentTypeList = new List<Type>();
                    for (var i = 0; i < types.Length - 1; i++)
                    {
                        var methodParameterGenericArgumentType = types[i];
                        var inputArgument = applicableMemberGenericArguments.Find(x => x.Name == methodParameterGenericArgumentType.Name);
                        if (inputArgument == null)
                        {
                            // An input slot that is a concrete, non-generic type, such as int, is
                            // passed to the lambda as-is.
                            if (!ReflectionHelper.IsGenericInstance(methodParameterGenericArgumentType)) { methodParameterGenericArgumentTypeList.Add(methodParameterGenericArgumentType); continue; }
                            var innerTypeArguments = ReflectionHelper.GetGenericArgumentsOf(methodParameterGenericArgumentType);
                            inputArgument = applicableMemberGenericArguments.Find(x => x.Name == innerTypeArguments[0].Name);
                            if (inputArgument == null) { applicableMember.IsValid = false; break; }
                            else
                            {
                                var constructedArgument = new ApplicableMemberGenericArgument("");
                                // A parameter typed as a generic instance over a method type
                                // argument, such as a list of T, is rebuilt with T's known type so
                                // the lambda can be compiled against the closed type; a T that is
                                // still unknown leaves it null for the check below.
                                constructedArgument.Type = inputArgument.Type == null ? null : methodParameterGenericArgumentType.GetGenericTypeDefinition().MakeGenericType(new Type[] { inputArgument.Type });
                                inputArgument = constructedArgument;
                            }
                        }
                        if (inputArgument.Type == null) typeArgumentCorrect = false;
                        methodParameterGenericArgumentTypeList.Add(inputArgument.Type);
                    }
                    if (!typeArgumentCorrect) continue;

                    // As in the expanded branch, the value is the lambda's syntax node.
                    var value = ((ConstantExpression)applicableMemberParameter.FormNormalValueExpression).Value;
                    if (rejectLambdas) { applicableMember.IsValid = false; return; }

                    try
                    {
                        var newArg = ConstantFolder.BuildLambdaWithInferredReturn(applicableMember.Scope, applicableMemberParameter, (SyntaxNode)value, methodParameterGenericArgumentTypeList);
                        // When the lambda's return slot was matched through a generic instance
                        // (flagEnumerable), such as IEnumerable<TResult>, the inferred type is the
                        // type argument of that instance as the compiled lambda's return type
                        // implements it: int for an int[] as for a List<int>.
                        var returnType = ReflectionHelper.GetGenericArgumentsOf(newArg.Type).Last();
                        genericArgument.Type = flagEnumerable ? ReflectionHelper.GetGenericArgumentsOf(new[] { returnType }.Concat(ReflectionHelper.GetDirectInterfaces(returnType)).First(x => ReflectionHelper.IsGenericInstance(x) && x.GetGenericTypeDefinition() == last.GetGenericTypeDefinition()))[0] : returnType;
                        applicableMemberParameter.FormNormalValueExpression = newArg;
                    }
                    catch (Exception) { applicableMember.IsValid = false; return; }
                }
            }
        }
    }



    public static bool MatchArguments(ApplicableMember applicableMember, List<ParameterExpressionInfo> formNormalParameterExpressions)
    {
        // An indexer supplies its index parameters in place of method parameters.
        var methodParameters = applicableMember.Method != null ? applicableMember.Method.GetParameters() : applicableMember.Property.GetIndexParameters();
        var applicableMemberParameters = new List<ApplicableMemberParameter>();
        // The list is attached before it is filled, so entries appended by the helpers below
        // appear on applicableMember.
        applicableMember.Parameters = applicableMemberParameters;

        // i indexes arguments and j indexes parameters. Each positional match advances both, so
        // they stay equal until a helper takes over.
        var i = 0; var j = 0;
        while (j < methodParameters.Length)
        {
            var methodParameter = methodParameters[j];
            // Arguments ran out first, so every remaining parameter must be optional or params.
            if (i == formNormalParameterExpressions.Count)
            {
                AddRemainingParameters(applicableMember, applicableMemberParameters, methodParameters, j); break;
            }
            // Only the last parameter can take the params path. A params parameter in any other
            // position is matched positionally.
            if (j == methodParameters.Length - 1 && methodParameter.IsDefined(typeof(ParamArrayAttribute), false))
            {
                i = MatchExpandableArguments(applicableMember, applicableMemberParameters, methodParameters, formNormalParameterExpressions, j);
                break;
            }
            // A null name means a positional argument, bound to parameter j.
            if (formNormalParameterExpressions[i].Name == null)
            {
                # region Normal
                var formNormalParameter = new ApplicableMemberParameter { MethodParameter = methodParameter, FormNormalParameterExpression = formNormalParameterExpressions[i], FormNormalValueExpression = formNormalParameterExpressions[i].Value };
                EnsureParameterExpression(formNormalParameter);
                applicableMemberParameters.Add(formNormalParameter);
                applicableMember.NormalParameters.Add(formNormalParameter);
                # endregion
                i++;
            }
            else
            {
                # region Normal by Name
                // From the first named argument on, all remaining arguments are matched by name
                // against parameters starting at index i. This is valid because i equals j here.
                i = MatchNamedArguments(applicableMember, applicableMemberParameters, methodParameters, formNormalParameterExpressions, i);
                break;
                # endregion
            }
            j++;
        }

        // Leftover arguments invalidate the candidate. For example, three positional arguments to
        // a two-parameter method leave i at 2 against a count of 3.
        if (i != formNormalParameterExpressions.Count) applicableMember.IsValid = false;

        return applicableMember.IsValid;
    }

    /// <summary>
    /// Adds a record carrying only the ParameterInfo for each unmatched parameter. The first
    /// required, non-params parameter marks the candidate invalid and stops the loop.
    /// </summary>
    public static void AddRemainingParameters(ApplicableMember applicableMember, List<ApplicableMemberParameter> applicableMemberParameters, ParameterInfo[] methodParameters, int index)
    {
        for (; index < methodParameters.Length; index++)
        {
            var methodParameter = methodParameters[index];
            if (!(methodParameter.IsOptional)) if (!(methodParameter.IsDefined(typeof(ParamArrayAttribute), false))) { applicableMember.IsValid = false; return; }
            applicableMemberParameters.Add(new ApplicableMemberParameter { MethodParameter = methodParameter });
        }
    }

    public static int MatchExpandableArguments(ApplicableMember applicableMember, List<ApplicableMemberParameter> applicableMemberParameters, ParameterInfo[] methodParameters, List<ParameterExpressionInfo> formNormalParameterExpressions, int index)
    {
        var i = index;
        var methodParameter = methodParameters[index];
        // A single remaining argument may be the params array itself, passed in normal form.
        if (formNormalParameterExpressions.Count - i == 1)
        {
            var formNormalParameterExpression = formNormalParameterExpressions[i];
            var constantExpression = formNormalParameterExpression.Value as ConstantExpression;
            var parameterType = methodParameter.ParameterType;
            // It counts as the array when it is a null constant, when its type equals the
            // parameter type (an int[] for params int[]), or when both are arrays and the
            // parameter's element type is generic. Otherwise a single int is expanded into a
            // one-element array.
            var passAsArray = (constantExpression != null && constantExpression.Value == null)
                || formNormalParameterExpression.Value.Type == parameterType
                || (formNormalParameterExpression.Value.Type.IsArray && parameterType.IsArray
                    && (parameterType.GetElementType().IsGenericParameter || ReflectionHelper.IsGenericInstance(parameterType.GetElementType())));

            if (passAsArray)
            {
                var formNormalParameter = new ApplicableMemberParameter { MethodParameter = methodParameter, FormNormalParameterExpression = formNormalParameterExpressions[i], FormNormalValueExpression = formNormalParameterExpressions[i].Value };
                applicableMemberParameters.Add(formNormalParameter);
                applicableMember.NormalParameters.Add(formNormalParameter);
                i++;
                return i;
            }
        }

        // Expanded form: every remaining argument becomes one element, and all of them must be
        // positional. For example, (1, 2, 3) to params int[] gives one record with three values.
        var formExpandableParameterExpressions = formNormalParameterExpressions.GetRange(index, formNormalParameterExpressions.Count - index).ToArray();
        applicableMember.IsValid = formExpandableParameterExpressions.All(x => x.Name == null);
        if (applicableMember.IsValid)
        {
            var formExpandableParameter = new ApplicableMemberParameter
            {
                MethodParameter = methodParameters[index],
                FormExpandableParameterExpressions = formExpandableParameterExpressions,
                FormExpandableValueExpressions = formExpandableParameterExpressions.Select(x => x.Value).ToArray()
            };
            applicableMemberParameters.Add(formExpandableParameter);
            applicableMember.NormalParameters.Add(formExpandableParameter);
        }

        // Returns the full argument count so the caller's leftover check passes; failure is
        // carried by IsValid.
        return formNormalParameterExpressions.Count;
    }

    public static int MatchNamedArguments(ApplicableMember applicableMember, List<ApplicableMemberParameter> applicableMemberParameters, ParameterInfo[] methodParameters, List<ParameterExpressionInfo> formNormalParameterExpressions, int index)
    {
        // The remaining arguments are copied so that matched ones can be removed without touching
        // the caller's list.
        var namedParameterExpressions = formNormalParameterExpressions.GetRange(index, formNormalParameterExpressions.Count - index).ToList();
        // A positional argument after a named one fails the candidate.
        applicableMember.IsValid = namedParameterExpressions.All(x => x.Name != null);
        if (applicableMember.IsValid)
        {
            for (; index < methodParameters.Length; index++)
            {
                var methodParameter = methodParameters[index];
                // index now walks parameters. It starts at the first parameter not bound
                // positionally, so a name that matches an earlier parameter is never found here.
                var namedParameterIndex = namedParameterExpressions.FindIndex(x => x.Name == methodParameter.Name);
                if (namedParameterIndex == -1)
                {
                    // A parameter with no named argument must be optional or params, and gets a
                    // record with only its ParameterInfo.
                    if (!methodParameter.IsOptional) if (!methodParameter.IsDefined(typeof(ParamArrayAttribute), false)) { applicableMember.IsValid = false; break; }
                    applicableMemberParameters.Add(new ApplicableMemberParameter { MethodParameter = methodParameter });
                    continue;
                }

                var namedParameter = new ApplicableMemberParameter { MethodParameter = methodParameter, FormNormalParameterExpression = namedParameterExpressions[namedParameterIndex], FormNormalValueExpression = namedParameterExpressions[namedParameterIndex].Value };
                EnsureParameterExpression(namedParameter);
                applicableMemberParameters.Add(namedParameter);
                applicableMember.ExpandableParameters.Add(namedParameter);
                // Removing the match means a second argument with the same name stays behind and
                // fails the check below.
                namedParameterExpressions.RemoveAt(namedParameterIndex);
            }
        }

        // Any name left over matched no remaining parameter, or repeated one, so the candidate is
        // rejected.
        if (applicableMember.IsValid && namedParameterExpressions.Count > 0) applicableMember.IsValid = false;

        return formNormalParameterExpressions.Count;
    }



    /// <summary>
    /// For an out parameter that has an argument entry but no value expression, it supplies a fresh
    /// ParameterExpression of the parameter's type to serve as the value.
    /// </summary>
    internal static void EnsureParameterExpression(ApplicableMemberParameter applicableMemberParameter)
    {
        // when paramter is out and value not provided
        if (applicableMemberParameter.MethodParameter.IsOut)
            if (applicableMemberParameter.FormNormalParameterExpression != null)
                if (applicableMemberParameter.FormNormalValueExpression == null)
                    if (applicableMemberParameter.FormExpandableValueExpressions == null)
                        applicableMemberParameter.FormNormalValueExpression = Expression.Parameter(applicableMemberParameter.MethodParameter.ParameterType);
    }
}
