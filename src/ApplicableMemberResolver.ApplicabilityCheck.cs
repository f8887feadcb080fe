/*
 * Decides whether a candidate overload applies to a call, and scores how closely a parameter type
 * fits an argument type. CheckApplicableMember classifies the candidate and, for extension
 * methods, adds the instance as the first argument. It then checks the argument count, infers
 * generic type arguments and binds the arguments, returning null at the first check that fails.
 * Inference pairs method parameter types with argument types in UnifyParameterTypes, writing each
 * bound type parameter into a shared list of generic argument entries. A lambda pass may then fill
 * entries that are still empty before the generic method is closed. Failures are signalled by
 * clearing member.IsValid, not by throwing.
 */
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using OverloadResolution = Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class ApplicableMemberResolver
{
    #region override method

    /// <summary>
    /// Returns 0 for an exact fit and a flat 100 for any pair that cannot be ranked by TypeCode.
    /// The result can be negative when the parameter's code is below the argument's: parameter
    /// Int32 (9) with argument Int64 (11) gives -2.
    /// </summary>
    internal static int CompareTypeDistance(Type parameterType, Type argumentType)
    {
        if (parameterType == argumentType) return 0;

        // Only the first generic argument is compared, so a parameter Expression<Func<int>> with
        // an argument of type Func<int> counts as an exact fit.
        if (ReflectionHelper.IsGenericInstance(parameterType) && parameterType.Name.StartsWith("Expression`"))
            if (ReflectionHelper.GetGenericArgumentsOf(parameterType)[0] == argumentType) return 0;

        var parameterTC = ReflectionHelper.GetTypeCodeOf(parameterType);

        var argumentTC = ReflectionHelper.GetTypeCodeOf(argumentType);

        // Whenever either side has TypeCode Object, the score is 100, so such types are never
        // ranked against one another.
        if (parameterTC == TypeCode.Object) return 100;

        if (argumentTC == TypeCode.Object) return 100;

        // An enum paired with a non-enum scores 100 whatever their TypeCodes are.
        if (ReflectionHelper.IsEnumType(parameterType) != ReflectionHelper.IsEnumType(argumentType)) return 100;

        // Here both types are primitive, so the score is the gap between their TypeCode values,
        // and a narrower parameter scores lower. For example, parameter Int64 (11) and argument
        // Int32 (9) give 2, parameter Double (14) gives 5.
        return (int)parameterTC - (int)argumentTC;
    }
    #endregion method

    #region Better/Worst method

    /// <summary>
    /// Returns the same member with Kind set, and possibly with Method and parameter bindings
    /// replaced, or null if it does not apply.
    /// </summary>
    public static OverloadResolution.ApplicableMember CheckApplicableMember(ExpressionScope expressionScope, Expression instance, OverloadResolution.ApplicableMember member, List<ParameterExpressionInfo> typeInfoList)
    {
        // With a null instance, an extension method is classified as Normal or Generic and gets no
        // inserted receiver.
        var isStatic = instance == null;
        var isExtensionMethod = !isStatic && member.Member.IsDefined(typeof(ExtensionAttribute), false);
        // Only open generic definitions count as generic; an already-constructed method is treated
        // as Normal.
        var isGenericMethod = member.Method != null && member.Method.IsGenericMethod
            && member.Method.IsGenericMethodDefinition;

        member.Kind = isExtensionMethod && isGenericMethod
                          ? OverloadResolution.ApplicableMemberKind.ExtensionGeneric
                          : isExtensionMethod
                          ? OverloadResolution.ApplicableMemberKind.Extension :
                              isGenericMethod ? OverloadResolution.ApplicableMemberKind.Generic :
                              OverloadResolution.ApplicableMemberKind.Normal;

        if (isExtensionMethod)
        {
            // The list is copied so that the inserted receiver does not change the caller's list.
            typeInfoList = new List<ParameterExpressionInfo>(typeInfoList);
            // The instance fills the extension method's first parameter, so argument positions
            // line up with the declared parameters.
            typeInfoList.Insert(0, new ParameterExpressionInfo { Value = instance });
        }

        // check number of argument
        if (!MatchArguments(member, typeInfoList)) return null;

        // check argument type
        if (member.Kind == OverloadResolution.ApplicableMemberKind.Generic || member.Kind == OverloadResolution.ApplicableMemberKind.ExtensionGeneric)
            if (!InferGenericArguments(member, false)) return null;

        // Binding must come after inference, because inference replaces member.Method with the
        // constructed generic method.
        if (!TryBindArguments(member, false)) return null;

        return member;
    }

    /// <summary>
    /// Each type parameter gets one entry named after it, with a null Type until unification or
    /// lambda inference binds it.
    /// </summary>
    public static bool InferGenericArguments(OverloadResolution.ApplicableMember member, bool rejectLambdas)
    {
        var typeArguments = member.Method.GetGenericArguments();
        var typeArgumentList = typeArguments
                           .Select(arg => new OverloadResolution.ApplicableMemberGenericArgument(arg.Name))
                           .ToList();

        var methodParameterTypes = member.Method.GetParameters().Select(parameter => parameter.ParameterType)
                                   .ToArray();
        // A null resolved type marks an argument whose type is not yet known; UnifyParameterTypes
        // skips it.
        var argumentTypes = member.Parameters.Select(DelegateCache.CachedDelegates.ResolveValueType).ToArray();

        UnifyParameterTypes(member, methodParameterTypes, argumentTypes, typeArgumentList);
        if (!member.IsValid) return false;

        // Further inference runs only when some type argument is still unbound and some parameter
        // is a Func or Expression, whose lambda can give that type argument as its return type.
        if (typeArgumentList.Any(DelegateCache.CachedDelegates.IsUnboundArgument)
            && member.Parameters.Any(DelegateCache.CachedDelegates.IsDelegateOrExpressionParameter))
        {
            InferGenericParameterTypes(member, methodParameterTypes, member.Parameters, typeArgumentList, rejectLambdas);
            if (!member.IsValid) return false;
        }

        // A type parameter that is still unbound after both passes rejects the candidate, for
        // example a T that appears only in the return type.
        if (typeArgumentList.Any(typeArgument => typeArgument.Type == null))
        {
            member.IsValid = false;
            return member.IsValid;
        }

        var typeArgumentTypes = typeArgumentList.Select(typeArgument => typeArgument.Type).ToArray();

        try
        {
            // MakeGenericMethod throws when a type argument breaks a constraint, for example a
            // class type for a struct-constrained T; the catch turns that into an invalid member.
            member.Method = ((MethodInfo)member.Method).MakeGenericMethod(typeArgumentTypes);

            var parameters = member.Method.GetParameters();
            // UnifyParameterTypes already required as many arguments as parameters, so every index
            // exists. Each argument is re-pointed at the constructed parameter, which has concrete
            // types.
            for (var index = 0; index < parameters.Length; index++)
                member.Parameters[index].MethodParameter = parameters[index];
        }
        catch
        {
            member.IsValid = false;
        }

        return member.IsValid;
    }

    /// <summary>
    /// Walks the two type lists in step, strips matching ref and array layers, descends into
    /// generic arguments by recursion, and records bindings in entries that are matched by
    /// type-parameter name.
    /// </summary>
    internal static void UnifyParameterTypes(OverloadResolution.ApplicableMember member, Type[] methodParameterTypes, Type[] argumentTypes, List<OverloadResolution.ApplicableMemberGenericArgument> typeInfoList)
    {
        if (methodParameterTypes.Length != argumentTypes.Length)
        {
            member.IsValid = false;
            return;
        }

        for (var index = 0; index < methodParameterTypes.Length; index++)
        {
            // A recursive call, or the numeric merge below, may have cleared IsValid; the loop
            // stops at the next position.
            if (!member.IsValid) return;

            if (index >= argumentTypes.Length) return;

            var methodParameterType = methodParameterTypes[index];
            var argumentType = argumentTypes[index];

            // An argument of unknown type imposes nothing at this position.
            if (argumentType == null) continue;

            // A ref or out parameter requires a by-ref argument; both sides are then compared by
            // their element types.
            if (methodParameterType.IsByRef)
            {
                if (!argumentType.IsByRef)
                {
                    member.IsValid = false;
                    return;
                }

                methodParameterType = methodParameterType.GetElementType();
                argumentType = argumentType.GetElementType();
            }

            // One array layer is stripped from each side per step: parameter T[] with argument
            // int[][] leaves T paired with int[].
            if (methodParameterType.IsArray)
                while (methodParameterType.IsArray)
                {
                    if (!argumentType.IsArray)
                    {
                        member.IsValid = false;
                        return;
                    }

                    methodParameterType = methodParameterType.GetElementType();
                    argumentType = argumentType.GetElementType();
                }

            // A single-argument generic against an array pairs the generic argument with the
            // element type: IEnumerable<T> with int[] leaves T paired with int.
            if (ReflectionHelper.IsGenericInstance(methodParameterType)
                && ReflectionHelper.GetGenericArgumentsOf(methodParameterType).Length == 1)
                if (argumentType.IsArray)
                {
                    methodParameterType = ReflectionHelper.GetGenericArgumentsOf(methodParameterType)[0];
                    argumentType = argumentType.GetElementType();
                }

            if (ReflectionHelper.IsGenericInstance(methodParameterType))
            {
                // When the argument type is SyntaxNode, this position is skipped without binding
                // or rejecting anything.
                if (argumentType != typeof(SyntaxNode))
                {
                    // Interfaces are matched by generic definition name only. Parameter
                    // IEnumerable<T> with argument List<int> finds IEnumerable<int>, and the
                    // recursion pairs T with int.
                    var matchingInterface =
                        argumentType.GetInterfaces().FirstOrDefault(
                            i => ReflectionHelper.IsGenericInstance(i)
                                 && i.GetGenericTypeDefinition().Name == methodParameterType.GetGenericTypeDefinition().Name);

                    // A char argument borrows string's interfaces, so IEnumerable<T> with char
                    // finds IEnumerable<char> and binds T to char.
                    if (matchingInterface == null)
                        if (argumentType == typeof(char))
                            matchingInterface = typeof(string).GetInterfaces().FirstOrDefault(
                                c => ReflectionHelper.IsGenericInstance(c)
                                     && c.GetGenericTypeDefinition().Name == methodParameterType.GetGenericTypeDefinition().Name);

                    if (matchingInterface != null)
                    {
                        var parameterTypes = ReflectionHelper.GetGenericArgumentsOf(methodParameterType);
                        UnifyParameterTypes(member, parameterTypes, matchingInterface.GetGenericArguments(), typeInfoList);
                        continue;
                    }

                    // With no matching interface, a generic argument type has its type arguments
                    // paired with the parameter's by position.
                    if (ReflectionHelper.IsGenericInstance(argumentType))
                    {
                        var parameterTypes = ReflectionHelper.GetGenericArgumentsOf(methodParameterType);
                        var genericParameterTypes = ReflectionHelper.GetGenericArgumentsOf(argumentType);

                        if (parameterTypes.Length == 1)
                        {
                            var typeInfo = typeInfoList.FirstOrDefault(ti => ti.Name == parameterTypes[0].Name);

                            // For these two type names, the single type parameter takes the
                            // argument's second type argument: IGrouping`2 over string and Order
                            // binds T to Order.
                            if (typeInfo != null && (argumentType.Name == "WhereSelectListIterator`2" || argumentType.Name == "IGrouping`2"))
                            {
                                typeInfo.Type = genericParameterTypes[1];
                                continue;
                            }
                        }

                        UnifyParameterTypes(member, parameterTypes, genericParameterTypes, typeInfoList);
                        continue;
                    }

                    // A generic parameter paired with a non-generic argument that has no matching
                    // interface makes the candidate inapplicable.
                    member.IsValid = false;
                    return;
                }
            }
            else
            {
                {
                    // A parameter type whose name matches no type parameter, such as int, binds
                    // nothing here.
                    var typeInfo =
                        typeInfoList.Find(
                            ti =>
                            ti.Name == methodParameterType.Name);
                    if (typeInfo != null)
                    {
                        // The first argument seen for a type parameter sets its binding.
                        if (typeInfo.Type == null)
                            typeInfo.Type = argumentType;
                        else if (typeInfo.Type != methodParameterType)
                        {
                            // Seeing the same bound type again leaves the binding unchanged.
                            if (methodParameterType.IsGenericParameter)
                                if (typeInfo.Type == argumentType)
                                    continue;

                            // A conflicting second type is merged through the common numeric type.
                            // Null rejects the candidate, and any type other than object replaces
                            // the binding.
                            var type = ConstantFolder.GetCommonNumericType(typeInfo.Type, argumentType);
                            // The loop does not return here; the IsValid check at the top of the
                            // next position ends it.
                            if (type == null)
                                member.IsValid = false;
                            else
                            {
                                // For object, the binding changes to the argument type if the
                                // argument converts implicitly to the bound type. It stays as it
                                // is if the bound type converts to the argument type; otherwise
                                // the candidate is rejected.
                                if (type == typeof(object))
                                {
                                    if (ReflectionHelper.HasImplicitConversionTo(argumentType, typeInfo.Type))
                                        typeInfo.Type = argumentType;
                                    else
                                    {
                                        if (!ReflectionHelper.HasImplicitConversionTo(typeInfo.Type, argumentType))
                                        {
                                            member.IsValid = false;
                                            return;
                                        }
                                    }
                                }
                                else
                                    typeInfo.Type = type;
                            }
                        }
                    }
                }
            }
        }
    }

    #endregion
}
