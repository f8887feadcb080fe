/*
 * Binds call arguments to one overload candidate. Each argument is scored against its parameter
 * type, and then each argument expression is rewritten so it fits that type, or the candidate is
 * marked invalid. Unparsed lambda arguments arrive as constants typed SyntaxNode and are compiled
 * here against the parameter's delegate or Expression<> type, so their scores are refreshed at the
 * end. Expanded elements are checked against the parameter's element type, while a single argument
 * goes through nullable, numeric, char-to-string, interface and object or dynamic conversions. The
 * candidate is changed in place, and its IsValid flag is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Caching;
using System.Text;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

internal partial class ApplicableMemberResolver
{
	/// <summary>
	/// Parameters handled before a failing argument keep their rewritten expressions. When
	/// rejectLambdas is true, an argument still typed SyntaxNode disqualifies the candidate instead
	/// of being compiled.
	/// </summary>
	public static bool TryBindArguments(ApplicableMember member, bool rejectLambdas)
	{
		Expression expression = null;
		ConstantExpression constantExpression = null;
		// First pass records each argument's type and its distance score. A normal parameter
		// without a single value expression takes the type of its first expanded element, so at
		// least one such element is expected.
		foreach (ApplicableMemberParameter normalParameter in member.NormalParameters)
		{
			normalParameter.ValueType = ((normalParameter.FormNormalValueExpression != null) ? normalParameter.FormNormalValueExpression.Type : normalParameter.FormExpandableValueExpressions[0].Type);
			normalParameter.Power = CompareTypeDistance(normalParameter.MethodParameter.ParameterType, normalParameter.ValueType);
		}
		foreach (ApplicableMemberParameter expandableParameter in member.ExpandableParameters)
		{
			expandableParameter.ValueType = expandableParameter.FormNormalValueExpression.Type;
			expandableParameter.Power = CompareTypeDistance(expandableParameter.MethodParameter.ParameterType, expandableParameter.FormNormalValueExpression.Type);
		}
		// Main pass: expanded arguments are checked element by element, otherwise the single
		// argument is converted in place.
		foreach (ApplicableMemberParameter parameter in member.Parameters)
		{
			if (parameter.FormExpandableValueExpressions != null)
			{
				// Element type of the parameter's array type, against which every expanded element
				// is checked.
				Type elementType = parameter.MethodParameter.ParameterType.GetElementType();
				for (int i = 0; i < parameter.FormExpandableValueExpressions.Length; i++)
				{
					expression = parameter.FormExpandableValueExpressions[i];
					constantExpression = (expression as ConstantExpression);
					// A null constant aimed at an element type that can hold null is accepted
					// without conversion.
					if (constantExpression == null || constantExpression.Value != null || !TypeExtensions.IsNullableType(elementType))
					{
						// This break leaves only the element loop; the IsValid check after the
						// loop then ends the parameter loop.
						if (rejectLambdas)
						{
							if (expression.Type == typeof(SyntaxNode))
							{
								member.IsValid = false;
								break;
							}
						}
						if (expression.Type == typeof(SyntaxNode))
						{
							Type lambdaElementType = parameter.MethodParameter.ParameterType.GetElementType();
							ConstantExpression lambdaConstant = expression as ConstantExpression;
							// Compiles the lambda syntax into a delegate expression of the element
							// type, replacing the SyntaxNode constant.
							parameter.FormExpandableValueExpressions[i] = ConstantFolder.BuildDelegateLambda(member.Scope, lambdaElementType, (SyntaxNode)lambdaConstant.Value, default(ConversionKind), false);
						}
						else if (expression.Type != elementType)
						{
							// For example, the char constant 'a' passed where the element type is
							// string becomes the string constant "a".
							if (elementType == typeof(string) && constantExpression != null && constantExpression.Type == typeof(char))
							{
								parameter.FormExpandableValueExpressions[i] = Expression.Constant(constantExpression.Value.ToString());
								continue;
							}
							// A rank of -1 means no conversion exists. The element expression
							// itself is left unconverted here.
							member.IsValid = (OverloadResolver.GetConversionRank(expression.Type, elementType) > -1);
							if (!member.IsValid)
							{
								break;
							}
						}
					}
				}
				// An expanded parameter never reaches the single-argument logic below.
				if (member.IsValid)
				{
					continue;
				}
				break;
			}
			if (parameter.FormNormalValueExpression != null)
			{
				ConstantExpression valueConstant = parameter.FormNormalValueExpression as ConstantExpression;
				// A by-ref parameter needs a by-ref argument expression, and a constant can never
				// be passed by reference.
				if (parameter.MethodParameter.ParameterType.IsByRef && !parameter.FormNormalParameterExpression.IsByRef)
				{
					member.IsValid = false;
					break;
				}
				if (parameter.MethodParameter.ParameterType.IsByRef && valueConstant != null)
				{
					member.IsValid = false;
					break;
				}
				// A null constant is accepted unchanged when the helper reports TypeCode.Object
				// for the parameter type.
				if (valueConstant == null || valueConstant.Value != null || ReflectionHelper.GetTypeCodeOf(parameter.MethodParameter.ParameterType) != TypeCode.Object)
				{
					if (parameter.FormNormalValueExpression.Type == typeof(SyntaxNode))
					{
						Type parameterType = parameter.MethodParameter.ParameterType;
						ConstantExpression normalLambdaConstant = parameter.FormNormalValueExpression as ConstantExpression;
						if (rejectLambdas)
						{
							member.IsValid = false;
							break;
						}
						// For Expression<TDelegate>, the lambda is built against TDelegate. Any
						// exception from building it disqualifies the candidate instead of
						// propagating.
						if (ReflectionHelper.IsGenericInstance(parameterType) && parameterType.GetGenericTypeDefinition() == typeof(Expression<>))
						{
							try
							{
								parameter.FormNormalValueExpression = ConstantFolder.BuildDelegateLambda(member.Scope, ReflectionHelper.GetGenericArgumentsOf(parameterType)[0], (SyntaxNode)normalLambdaConstant.Value, default(ConversionKind), false);
								continue;
							}
							catch (Exception)
							{
								member.IsValid = false;
								break;
							}
						}
						// Otherwise the parameter type itself is used as the delegate type.
						try
						{
							parameter.FormNormalValueExpression = ConstantFolder.BuildDelegateLambda(member.Scope, parameterType, (SyntaxNode)normalLambdaConstant.Value, default(ConversionKind), false);
							continue;
						}
						catch (Exception)
						{
							member.IsValid = false;
							break;
						}
					}
					// A by-ref argument is compared as T& so it can match a ref parameter type
					// exactly.
					Type valueType = parameter.FormNormalParameterExpression.IsByRef ? parameter.FormNormalValueExpression.Type.MakeByRefType() : parameter.FormNormalValueExpression.Type;
					// An argument whose type equals the first generic argument of an Expression`
					// parameter is accepted unchanged.
					if (ReflectionHelper.IsGenericInstance(parameter.MethodParameter.ParameterType) && parameter.MethodParameter.ParameterType.Name.StartsWith("Expression`") && ReflectionHelper.GetGenericArgumentsOf(parameter.MethodParameter.ParameterType)[0] == valueType)
					{
						continue;
					}
					// An interface parameter that the helper lists among the argument type's
					// direct interfaces is accepted unchanged.
					if (!parameter.MethodParameter.ParameterType.IsInterface || !ReflectionHelper.GetDirectInterfaces(valueType).ToList<Type>().Contains(parameter.MethodParameter.ParameterType))
					{
						// A char constant 'x' passed to an interface that the helper lists for
						// string becomes the constant "x" and is rescored against string.
						if (parameter.MethodParameter.ParameterType.IsInterface && valueType == typeof(char) && ReflectionHelper.GetDirectInterfaces(typeof(string)).ToList<Type>().Contains(parameter.MethodParameter.ParameterType) && valueConstant != null && valueConstant.Type == typeof(char))
						{
							parameter.FormNormalValueExpression = Expression.Constant(valueConstant.Value.ToString());
							parameter.Power = CompareTypeDistance(parameter.MethodParameter.ParameterType, parameter.FormNormalValueExpression.Type);
							continue;
						}
						if (valueType != parameter.MethodParameter.ParameterType)
						{
							// nullableType is the parameter type when the parameter is Nullable<T>
							// and the argument fits T. It fits when it is T itself, a constant
							// convertible to T, numerically common with T, or nullable-common with
							// the parameter; otherwise nullableType is null. For example, an int
							// argument for an int? parameter gives int?.
							Type nullableType = (parameter.MethodParameter.ParameterType.IsGenericType && parameter.MethodParameter.ParameterType.GetGenericTypeDefinition() == typeof(Nullable<>) && (parameter.MethodParameter.ParameterType.GetGenericArguments()[0] == valueType || (valueConstant != null && ConstantFolder.IsConstantConvertible(valueConstant, parameter.MethodParameter.ParameterType.GetGenericArguments()[0])) || ConstantFolder.GetCommonNumericType(parameter.MethodParameter.ParameterType.GetGenericArguments()[0], valueType) == parameter.MethodParameter.ParameterType.GetGenericArguments()[0] || ConstantFolder.GetNullableCommonType(parameter.MethodParameter.ParameterType, valueType) == parameter.MethodParameter.ParameterType)) ? parameter.MethodParameter.ParameterType : null;
							// Without a nullable match, the common numeric type of argument and
							// parameter is tried.
							Type commonType = nullableType ?? ConstantFolder.GetCommonNumericType(valueType, parameter.MethodParameter.ParameterType);
							// Non-constant arguments count as convertible here; only a constant
							// can fail this test.
							bool isConvertible = valueConstant == null || ConstantFolder.IsConstantConvertible(valueConstant, parameter.MethodParameter.ParameterType);
							// Fails only when there is neither a common type nor a constant
							// conversion.
							if (commonType == null && !isConvertible)
							{
								member.IsValid = false;
								break;
							}
							// An object common type tries the cases below in order, and the first
							// one that matches converts the argument.
							if (commonType == typeof(object))
							{
								ConstantExpression objectConstant = parameter.FormNormalValueExpression as ConstantExpression;
								if (ReflectionHelper.HasImplicitConversionTo(parameter.MethodParameter.ParameterType, parameter.FormNormalValueExpression.Type))
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
									continue;
								}
								if (objectConstant != null && objectConstant.Value == null && TypeExtensions.IsNullableType(parameter.MethodParameter.ParameterType))
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
									continue;
								}
								if (valueType == typeof(object) && parameter.FormNormalValueExpression is DynamicExpression)
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
									continue;
								}
								if (valueType == typeof(object) && parameter.FormNormalValueExpression.Type == typeof(object) && parameter.MethodParameter.ParameterType == typeof(ExpandoObject))
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, typeof(ExpandoObject));
									continue;
								}
								if (valueType == typeof(object) && parameter.FormNormalValueExpression.Type == typeof(object) && typeof(IDynamicMetaObjectProvider).IsAssignableFrom(parameter.MethodParameter.ParameterType))
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
									continue;
								}
								// Any remaining object-typed argument is converted, but the
								// candidate is flagged ambiguous.
								if (valueType == typeof(object) && parameter.FormNormalValueExpression.Type == typeof(object))
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
									member.IsAmbiguous = true;
									continue;
								}
								member.IsValid = false;
								break;
							}
							// A string common type is accepted only for a char constant, which
							// becomes a one-character string.
							if (commonType == typeof(string))
							{
								if (valueConstant != null && valueConstant.Type == typeof(char))
								{
									parameter.FormNormalValueExpression = Expression.Constant(valueConstant.Value.ToString());
									continue;
								}
								member.IsValid = false;
								break;
							}
							// The nullable path flags the parameter and rescores it against the
							// nullable type.
							if (nullableType != null)
							{
								parameter.IsNullableParameter = true;
								if (valueConstant != null)
								{
									// A constant of the exact underlying type is recreated typed
									// as the nullable; other constants are wrapped in a Convert.
									if (valueConstant.Type == parameter.MethodParameter.ParameterType.GetGenericArguments()[0])
									{
										parameter.FormNormalValueExpression = Expression.Constant(valueConstant.Value, nullableType);
										parameter.Power = CompareTypeDistance(parameter.MethodParameter.ParameterType, nullableType);
									}
									else
									{
										parameter.FormNormalValueExpression = Expression.Convert(valueConstant, nullableType);
										parameter.Power = CompareTypeDistance(parameter.MethodParameter.ParameterType, nullableType);
									}
								}
								else
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, nullableType);
									parameter.Power = CompareTypeDistance(parameter.MethodParameter.ParameterType, nullableType);
								}
							}
							else
							{
								// A convertible constant is converted, and Power keeps its
								// first-pass value.
								if (valueConstant != null && ConstantFolder.IsConstantConvertible(valueConstant, parameter.MethodParameter.ParameterType))
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
									continue;
								}
								// For a non-constant argument, a conversion rank other than -1
								// allows a Convert to the parameter type.
								if (OverloadResolver.GetConversionRank(valueType, parameter.MethodParameter.ParameterType) != -1)
								{
									parameter.FormNormalValueExpression = Expression.Convert(parameter.FormNormalValueExpression, parameter.MethodParameter.ParameterType);
								}
								else
								{
									member.IsValid = false;
									break;
								}
							}
						}
					}
				}
			}
		}
		// Lambdas are compiled by now, so parameters first scored as SyntaxNode are rescored with
		// their compiled type.
		foreach (ApplicableMemberParameter normalParameter in member.NormalParameters)
		{
			if (normalParameter.ValueType == typeof(SyntaxNode))
			{
				if (normalParameter.FormNormalValueExpression != null)
				{
					normalParameter.ValueType = normalParameter.FormNormalValueExpression.Type;
					normalParameter.Power = CompareTypeDistance(normalParameter.MethodParameter.ParameterType, normalParameter.ValueType);
				}
			}
		}
		// Same rescoring for expandable parameters, which always read FormNormalValueExpression.
		foreach (ApplicableMemberParameter expandableParameter in member.ExpandableParameters)
		{
			if (expandableParameter.ValueType == typeof(SyntaxNode))
			{
				expandableParameter.ValueType = expandableParameter.FormNormalValueExpression.Type;
				expandableParameter.Power = CompareTypeDistance(expandableParameter.MethodParameter.ParameterType, expandableParameter.FormNormalValueExpression.Type);
			}
		}
		// False if any argument failed to bind, or if the candidate was already invalid on entry.
		return member.IsValid;
	}
}
