/*
 * Decides which of two applicable candidates, method or property, better matches a call.
 * Per-argument scores from each candidate's normal parameters are compared first, then the scores
 * of its expandable parameters. The first candidate to win any argument becomes the result, and a
 * later argument favouring the other candidate marks the result tied and returns at once. Only
 * when no argument separates them does a fixed chain of tie-breakers run: member kind, normal over
 * expanded form, parameter count, return types, declaring types, matched parameter counts,
 * property declarer, then generic arity. If every tie-breaker passes, A comes back marked tied.
 */
using System;
using System.Linq;
using System.Reflection;
using ApplicableMember = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMember;
using ApplicableMemberKind = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberKind;
using ApplicableMemberParameter = Z.Expressions.CodeCompiler.CSharp.OverloadResolution.ApplicableMemberParameter;

internal partial class ApplicableMemberResolver
{
	/// <summary>
	/// Picks the better of two applicable candidates. Returns null never; when nothing separates
	/// them, A is returned with IsTied set so the tie can be reported. IsTied is also set when
	/// parameters disagree on which candidate wins.
	/// </summary>
	internal static ApplicableMember BetterMember(ApplicableMember A, ApplicableMember B)
	{
		// result holds the candidate favoured so far; once it is set, any argument favouring the
		// other candidate ends the method with result tied.
		ApplicableMember result = null;
		// Overwritten on every argument whose powers differ and read later by the both-100 branch,
		// so it reflects only the most recent such argument.
		bool oppositePowers = false;
		// Arguments are compared in turn; each value expanded into the last (params) parameter is
		// an argument of its own, scored against the element type.
		int end = Math.Min(A.NormalParameters.Sum(x => x.FormExpandableValueExpressions != null ? x.FormExpandableValueExpressions.Length : 1), B.NormalParameters.Sum(x => x.FormExpandableValueExpressions != null ? x.FormExpandableValueExpressions.Length : 1));
		// Example: if A takes (int, params int[]) with three values expanded, A counts 1 + 3 = 4
		// arguments; if B counts 2, only the first 2 arguments are compared.
		for (int i = 0; i < end; ++i)
		{
			// Past the last normal parameter the index clamps to it, so every later argument maps
			// to the params parameter; with 2 normal parameters, i = 3 reads index 1 and its
			// expanded value index becomes 3 - 2 + 1 = 2.
			ApplicableMemberParameter parameterA = A.NormalParameters[Math.Min(i, A.NormalParameters.Count - 1)];
			ApplicableMemberParameter parameterB = B.NormalParameters[Math.Min(i, B.NormalParameters.Count - 1)];
			// An expanded value is scored by CompareTypeDistance from the array's element type to
			// the value's type; an unexpanded parameter uses its precomputed Power.
			int powerA = parameterA.FormExpandableValueExpressions != null ? CompareTypeDistance(parameterA.MethodParameter.ParameterType.GetElementType(), parameterA.FormExpandableValueExpressions[i - A.NormalParameters.Count + 1].Type) : parameterA.Power;
			int powerB = parameterB.FormExpandableValueExpressions != null ? CompareTypeDistance(parameterB.MethodParameter.ParameterType.GetElementType(), parameterB.FormExpandableValueExpressions[i - B.NormalParameters.Count + 1].Type) : parameterB.Power;
			// Differing powers decide the argument directly unless either parameter is nullable,
			// in which case PickBetterNullableMember decides instead.
			if (powerA != powerB && !parameterA.IsNullableParameter && !parameterB.IsNullableParameter)
			{
				// Records whether one side scored 0 and the other 100.
				oppositePowers = powerA == 0 && powerB == 100 || powerA == 100 && powerB == 0;
				// A power of 0 wins outright; otherwise the lower power wins, so powers 3 and 7
				// favour A, 0 and 2 favour A, and 5 and 0 favour B.
				ApplicableMember applicableMember = powerA == 0 ? A : powerB == 0 ? B : powerA < powerB ? A : B;
				if (result != null)
				{
					if (!ReferenceEquals(result, applicableMember))
					{
						result.IsTied = true;
						return result;
					}
				}
				else
					result = applicableMember;
				continue;
			}
			if (parameterA.IsNullableParameter || parameterB.IsNullableParameter)
			{
				// A null pick means the nullable comparison found no winner, so the argument
				// leaves result unchanged.
				ApplicableMember applicableMember = PickBetterNullableMember(A, parameterA, B, parameterB);
				if (applicableMember != null)
				{
					if (result != null)
					{
						if (!ReferenceEquals(result, applicableMember))
						{
							result.IsTied = true;
							return result;
						}
					}
					else
						result = applicableMember;
				}
				continue;
			}
			// Equal powers of 100 are settled by comparing the declared parameter types.
			if (powerA == 100 && powerB == 100)
			{
				bool ignoreUsualAndUserDefined = false;
				// An expanded params parameter takes each value as its element type.
				Type typeA = parameterA.FormExpandableValueExpressions != null ? parameterA.MethodParameter.ParameterType.GetElementType() : parameterA.MethodParameter.ParameterType;
				Type typeB = parameterB.FormExpandableValueExpressions != null ? parameterB.MethodParameter.ParameterType.GetElementType() : parameterB.MethodParameter.ParameterType;
				// The assignability test is skipped when B has this argument expanded while A
				// passes it in normal form.
				if (parameterB.FormExpandableValueExpressions == null || parameterA.FormNormalValueExpression == null)
				{
					if (typeA.IsAssignableFrom(typeB))
					{
						if (parameterA.FormExpandableValueExpressions == null || parameterB.FormNormalValueExpression == null)
						{
							if (typeB.IsAssignableFrom(typeA))
							{
								if (A.Method != null)
								{
									if (A.Method.DeclaringType != null)
									{
										if (B.Method != null)
										{
											if (B.Method.DeclaringType != null)
											{
												// When the two types accept each other and A's
												// assembly name does not start with "System." while
												// B's starts with "System", A's side is dropped
												// below, so only B's side counts and the argument
												// goes to A.
												ignoreUsualAndUserDefined = !A.Method.DeclaringType.Assembly.FullName.StartsWith("System.") && B.Method.DeclaringType.Assembly.FullName.StartsWith("System");
											}
										}
									}
								}
							}
						}
					}
				}
				bool aIsBetterViaStandardConversion;
				if (ignoreUsualAndUserDefined)
					aIsBetterViaStandardConversion = false;
				else
				{
					if (parameterB.FormExpandableValueExpressions == null || parameterA.FormNormalValueExpression == null)
					{
						aIsBetterViaStandardConversion = typeA.IsAssignableFrom(typeB);
					}
					else
						aIsBetterViaStandardConversion = false;
				}
				bool bIsBetterViaStandardConversion;
				if (parameterA.FormExpandableValueExpressions == null || parameterB.FormNormalValueExpression == null)
				{
					bIsBetterViaStandardConversion = typeB.IsAssignableFrom(typeA);
				}
				else
					bIsBetterViaStandardConversion = false;
				if (!(aIsBetterViaStandardConversion && bIsBetterViaStandardConversion && oppositePowers))
				{
					if (!(aIsBetterViaStandardConversion && bIsBetterViaStandardConversion))
					{
						// A's type accepting B's means B's type is the more specific one, so B
						// wins this argument; object against string picks the string candidate.
						if (aIsBetterViaStandardConversion)
						{
							if (result != null)
							{
								if (!ReferenceEquals(result, B))
								{
									result.IsTied = true;
									return result;
								}
							}
							else
								result = B;
						}
						else if (bIsBetterViaStandardConversion)
						{
							if (result != null)
							{
								if (!ReferenceEquals(result, A))
								{
									result.IsTied = true;
									return result;
								}
							}
							else
								result = A;
						}
					}
				}
			}
		}

		// Expandable parameters are matched to B's by parameter name and compared on Power, the
		// lower winning, under the same tie rule.
		foreach (var expandableParameterA in A.ExpandableParameters)
		{
			ApplicableMemberParameter expandableParameterB = B.ExpandableParameters.Find(x => x.MethodParameter.Name == expandableParameterA.MethodParameter.Name);
			if (expandableParameterA.Power == expandableParameterB.Power)
				continue;
			ApplicableMember applicableMember = expandableParameterA.Power < expandableParameterB.Power ? A : B;
			if (result != null)
			{
				if (!ReferenceEquals(result, applicableMember))
				{
					result.IsTied = true;
					return result;
				}
			}
			else
				result = applicableMember;
		}

		// Any argument-level winner is final; the tie-breakers below run only when no argument
		// separated the candidates.
		if (result != null)
			return result;
		// The lower Kind value is preferred.
		if (A.Kind != B.Kind)
			return (A.Kind < B.Kind) ? A : B;
		// A candidate whose last parameter takes a normal value beats one whose params parameter
		// was expanded.
		if (A.Parameters.Count > 0 && A.Parameters.Last().FormExpandableValueExpressions != null && B.Parameters.Count > 0 && B.Parameters.Last().FormNormalValueExpression != null)
			return B;
		if (B.Parameters.Count > 0 && B.Parameters.Last().FormExpandableValueExpressions != null && A.Parameters.Count > 0 && A.Parameters.Last().FormNormalValueExpression != null)
			return A;
		var totalParametersCountA = A.NormalParameters.Count;
		var totalParametersCountB = B.NormalParameters.Count;
		// The candidate with more normal parameters wins.
		if (totalParametersCountA != totalParametersCountB)
			return totalParametersCountA > totalParametersCountB ? A : B;
		if (A.Method != null)
		{
			if (A.Method.DeclaringType != B.Method.DeclaringType)
			{
				var methodA = A.Method as MethodInfo;
				if (methodA != null)
				{
					var methodB = B.Method as MethodInfo;
					if (methodB != null)
					{
						// For methods from different declaring types, a concrete return type beats
						// an abstract return type it is assignable to.
						if (methodA.ReturnType != methodB.ReturnType)
						{
							if (methodA.ReturnType.IsAbstract)
							{
								if (!methodB.ReturnType.IsAbstract)
								{
									if (methodA.ReturnType.IsAssignableFrom(methodB.ReturnType))
										return B;
								}
							}
							if (!methodA.ReturnType.IsAbstract)
							{
								if (methodB.ReturnType.IsAbstract)
								{
									if (methodB.ReturnType.IsAssignableFrom(methodA.ReturnType))
										return A;
								}
							}
						}
					}
				}
			}
		}
		// Identical parameter types in different declaring types keep A without marking a tie.
		if (A.Method != null)
		{
			if (A.Method.DeclaringType != B.Method.DeclaringType)
			{
				var parametersA = A.Method.GetParameters();
				var parametersB = B.Method.GetParameters();
				if (parametersA.Length == parametersB.Length)
				{
					bool equal = true;
					for (var i = 0; i < parametersA.Length; ++i)
					{
						if (parametersA[i].ParameterType != parametersB[i].ParameterType)
						{
							equal = false;
							break;
						}
					}
					if (equal)
						return A;
				}
			}
		}
		// A candidate whose method parameters are all matched beats one whose method has more
		// parameters than it matched.
		if (A.Method != null)
		{
			if (A.Method.GetParameters().Length == A.NormalParameters.Count + A.ExpandableParameters.Count)
			{
				if (B.Method.GetParameters().Length > B.NormalParameters.Count + B.ExpandableParameters.Count)
					return A;
			}
		}
		if (A.Method != null)
		{
			if (A.Method.GetParameters().Length > A.NormalParameters.Count + A.ExpandableParameters.Count)
			{
				if (B.Method.GetParameters().Length == B.NormalParameters.Count + B.ExpandableParameters.Count)
					return B;
			}
		}
		// When A's property is declared on a base of B's declaring type, with the same index
		// parameter types but a different property type, B's more derived declaration wins; the
		// next block is the mirror case.
		if (A.Property != null)
		{
			if (A.Property.DeclaringType.IsAssignableFrom(B.Property.DeclaringType))
			{
				if (A.Property.GetIndexParameters().Length == B.Property.GetIndexParameters().Length)
				{
					if (Enumerable.Range(0, A.Property.GetIndexParameters().Length).ToList().All(i => A.Property.GetIndexParameters()[i].ParameterType == B.Property.GetIndexParameters()[i].ParameterType))
					{
						if (A.Property.PropertyType != B.Property.PropertyType)
							return B;
					}
				}
			}
		}
		if (A.Property != null)
		{
			if (B.Property.DeclaringType.IsAssignableFrom(A.Property.DeclaringType))
			{
				if (A.Property.GetIndexParameters().Length == B.Property.GetIndexParameters().Length)
				{
					if (Enumerable.Range(0, A.Property.GetIndexParameters().Length).ToList().All(i => A.Property.GetIndexParameters()[i].ParameterType == B.Property.GetIndexParameters()[i].ParameterType))
					{
						if (A.Property.PropertyType != B.Property.PropertyType)
							return A;
					}
				}
			}
		}
		// Between two generic candidates, the one with fewer generic arguments wins, and equal
		// counts keep A.
		if (A.Kind == ApplicableMemberKind.ExtensionGeneric || A.Kind == ApplicableMemberKind.Generic)
		{
			if (B.Kind == ApplicableMemberKind.ExtensionGeneric || B.Kind == ApplicableMemberKind.Generic)
				return A.Method.GetGenericArguments().Length > B.Method.GetGenericArguments().Length ? B : A;
		}
		// Nothing separated the candidates, so A is returned and reported as a tie.
		A.IsTied = true;
		return A;
	}
}
