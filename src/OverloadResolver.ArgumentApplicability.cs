/*
 * Decides whether one candidate can take the call's arguments, and ranks each argument's
 * conversion cost into ConversionRanks, keyed by parameter index. It walks the effective
 * parameters against ArgumentTypes. Missing optional or params parameters are skipped. A trailing
 * params parameter is tried first in normal form and then in expanded form. Syntax-node arguments
 * are replaced with lambdas built for the parameter. PickBetterCandidate and BuildArgumentList
 * later read the ranks and ParamsForm set here.
 */
using System;
using System.Linq.Expressions;
using Z.Expressions.CodeAnalysis;

internal static partial class OverloadResolver {
    internal static bool CanApplyArguments(MemberCallContext self) {
        bool result = true;
        var parameters = self.Parameters;
        var argTypes = self.ArgumentTypes;

        // Indices line up because Parameters already excludes an extension method's receiver, just
        // as ArgumentTypes does.
        for (int i = 0; i < parameters.Length; i++) {
            var methodParam = parameters[i];
            var isLast = i == parameters.Length - 1;

            if (methodParam.IsOptional ||
                ReflectionHelper.IsAttributeDefined(methodParam, typeof(ParamArrayAttribute), false)) {
                // An optional or params parameter with no matching argument is skipped. An empty
                // params parameter still marks the candidate as ParamsForm 2.
                if (i >= argTypes.Length) {
                    if (ReflectionHelper.IsAttributeDefined(methodParam, typeof(ParamArrayAttribute), false)) {
                        self.ParamsForm = 2;
                    }

                    continue;
                }
            }

            // Reached only for a required parameter with no argument left, so the candidate has
            // too few arguments.
            if (i >= argTypes.Length) {
                result = false;
                break;
            }

            var arg = self.Arguments[i] as ConstantExpression;
            Type argType = argTypes[i];
            if (isLast && ReflectionHelper.IsAttributeDefined(methodParam, typeof(ParamArrayAttribute), false)) {
                int resultValue = 0;
                // Normal form: when exactly one argument maps to the params parameter, it is first
                // ranked against the array type itself. An int[] for params int[] ranks 0 and
                // returns without setting ParamsForm.
                if (i == argTypes.Length - 1) {
                    // the argument may already be the array itself
                    if (arg != null && arg.Value == null &&
                        ReflectionHelper.GetTypeCodeOf(methodParam.ParameterType) ==
                        TypeCode.Object) {
                        resultValue = 1;
                    }
                    else {
                        resultValue = GetConversionRank(argType, methodParam.ParameterType);
                    }

                    if (resultValue != -1) {
                        self.ConversionRanks.Add(i, resultValue);
                        return result;
                    }
                }

                // Expanded form: each remaining argument is ranked against the element type.
                // Arguments (1, 2L) for params long[] rank 1 and 0, so index i records 1.
                var elementType = methodParam.ParameterType.GetElementType();
                for (int j = i; j < argTypes.Length; j++) {
                    var trailingArgType = argTypes[j];
                    // In expanded form, the rank is the worst rank over all trailing arguments;
                    // any argument with no conversion (-1) makes the candidate inapplicable.
                    var rank = GetConversionRank(trailingArgType, elementType);
                    resultValue = rank == -1 ? -1 : Math.Max(resultValue, rank);
                    if (resultValue != -1) {
                        continue;
                    }

                    result = false;
                    break;
                }

                self.ParamsForm = 2;
                self.ConversionRanks.Add(i, resultValue);
                continue;
            }

            if (isLast && i < argTypes.Length - 1) {
                // last one not param array
                result = false;
                break;
            }

            // We lost the value so we cannot validate it below
            if (argType == typeof(SyntaxNode)) {
                // The argument is rewritten, so argType and the rank below use the built
                // expression's type.
                var node = (SyntaxNode) ((ConstantExpression)self.Arguments[i]).Value;
                var expression = ConstantFolder.BuildParameterLambda(self.Scope, node, self.Method, methodParam);
                if (expression == null) {
                    result = false;
                    break;
                }
                else   
                {
                    self.Arguments[i] = expression;
                    argType = expression.Type;
                }
            }

            // A null constant for a parameter whose type code is Object gets rank 1 without a
            // conversion check.
            int value = -1;
            if (arg != null && arg.Value == null &&
                ReflectionHelper.GetTypeCodeOf(methodParam.ParameterType) ==
                TypeCode.Object) {
                value = 1;
            }
            else {
                value = GetConversionRank(argType, methodParam.ParameterType);
            }

            if (value == -1) {
                result = false;
                break;
            }

            // Optional parameters without an argument get no entry here.
            self.ConversionRanks.Add(i, value);
        }

        return result;
    }
}
