/*
 * Builds a LINQ expression for one binary or compound-assignment operator from two already-bound
 * operands and the factory delegate for that operator. It first gives an untyped null constant the
 * nullable type of the other side. Then it takes one of three paths. When both sides are
 * constants, the result is folded. When an object or dynamic side is involved, a call to
 * CompileBinaryDynamic is emitted. Otherwise both operands are coerced to a common type, with
 * special handling for Nullable lifting, DateTime-to-string comparisons, ulong constants, enum
 * arithmetic and compound assignment through a widened left operand.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;

internal static partial class ConstantFolder
{
	/// <summary>
	/// Returns the built expression and wraps failures from the expression factories in an
	/// evaluation exception tied to node n; the scope's outermost flags choose between folding,
	/// dynamic and static building.
	/// </summary>
	internal static Expression BuildBinary(ExpressionScope s, SyntaxNode n, Expression left, Expression right, Func<Expression, Expression, Expression> expressionMethod)
	{
		Type typeEnum = null;
		Expression resultExpression = null;

		var leftConstant = left as ConstantExpression;
		var rightConstant = right as ConstantExpression;

		// A bare null constant adopts the other side's type, made nullable when needed, so for
		// example null == someInt compares int? with int? instead of object with int; only one
		// side is retyped, and the left is checked first.
		if (leftConstant != null && leftConstant.Value == null && right.Type != typeof(object))
		{
			if (TypeExtensions.IsNullableType(right.Type))
			{
				left = Expression.Constant(leftConstant.Value, right.Type);
				leftConstant = left as ConstantExpression;
			}
			else
			{
				var type = typeof(Nullable<>).MakeGenericType(right.Type);

				left = Expression.Constant(leftConstant.Value, type);
				leftConstant = left as ConstantExpression;
			}
		}
		else if (rightConstant != null && rightConstant.Value == null && left.Type != typeof(object))
		{
			if (TypeExtensions.IsNullableType(left.Type))
			{
				right = Expression.Constant(rightConstant.Value, left.Type);
				rightConstant = right as ConstantExpression;
			}
			else
			{
				right = Expression.Constant(rightConstant.Value, typeof(Nullable<>).MakeGenericType(left.Type));
				rightConstant = right as ConstantExpression;
			}
		}

		#region Constant

		// Folding is skipped for an object-typed null while dynamic resolution is on, so such
		// operands fall through to the dynamic checks below instead of being folded.
		if (leftConstant != null && rightConstant != null && !s.outermostScope.DisableConstantFolding &&
			(s.outermostScope.DisableDynamicResolution ||
			 !(leftConstant.Value == null && leftConstant.Type == typeof(object)) &&
			 !(rightConstant.Value == null && rightConstant.Type == typeof(object))))
		{
			return FoldBinaryExpression(s, n, leftConstant, rightConstant);
		}

		#endregion Constant

		#region Dynamic

		// Operands the helper reports as dynamic or object make the operation late-bound whenever
		// dynamic resolution is enabled.
		bool isDynamic = !s.outermostScope.DisableDynamicResolution &&
						 (IsDynamicOrObject(left) || IsDynamicOrObject(right));

		// For == and != on object, the static path is kept unless ForceObjectAsDynamic is set; for
		// every other operator, an object-typed operand or a member whose declared type is object
		// also switches to the late-bound path.
		if (!isDynamic && (s.outermostScope.ForceObjectAsDynamic || expressionMethod != Expression.Equal && expressionMethod != Expression.NotEqual))
		{
			isDynamic = !s.outermostScope.DisableDynamicResolution &&
						(left.Type == typeof(object) ||
						 right.Type == typeof(object) ||
						 left.NodeType == ExpressionType.MemberAccess &&
						 TypeReflectionExtensions.GetMemberType(((MemberExpression)left).Member) == typeof(object) ||
						 right.NodeType == ExpressionType.MemberAccess &&
						 TypeReflectionExtensions.GetMemberType(((MemberExpression)right).Member) == typeof(object));
		}

		ErrorMessages.RequireExpression(right, n);
		if (isDynamic)
		{
			try
			{
				// Closes the generic helper over the two operand types and passes the operator
				// factory itself as a constant argument of the emitted call.
				resultExpression = Expression.Call(typeof(ConstantFolder).GetMethod("CompileBinaryDynamic", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).MakeGenericMethod(left.Type, right.Type), left, right, Expression.Constant(expressionMethod));

				if (expressionMethod == Expression.AddAssign ||
					expressionMethod == Expression.AddAssignChecked ||
					expressionMethod == Expression.AndAssign ||
					expressionMethod == Expression.DivideAssign ||
					expressionMethod == Expression.ModuloAssign ||
					expressionMethod == Expression.ExclusiveOrAssign ||
					expressionMethod == Expression.MultiplyAssign ||
					expressionMethod == Expression.MultiplyAssignChecked ||
					expressionMethod == Expression.OrAssign ||
					expressionMethod == Expression.SubtractAssign || expressionMethod == Expression.SubtractAssignChecked)
				{
					// The late-bound result must match the left operand's type before it can be
					// written back, so it is converted first.
					if (left.Type != resultExpression.Type)
						resultExpression = Expression.Convert(resultExpression, left.Type);

					// must equal Linq.Expression to avoid issue in EF; a late-bound member or
					// indexer read is written back late-bound
					resultExpression = AssignOrFallback(s, n, left, resultExpression);
				}
				else if (expressionMethod == Expression.Equal || expressionMethod == Expression.GreaterThan ||
						 expressionMethod == Expression.GreaterThanOrEqual ||
						 expressionMethod == Expression.LessThan ||
						 expressionMethod == Expression.LessThanOrEqual ||
						 expressionMethod == Expression.NotEqual ||
						 expressionMethod == Expression.OrElse || expressionMethod == Expression.AndAlso)
				{
					// Comparison and logical operators must yield bool to be usable in conditions,
					// so the late-bound result is converted to bool.
					resultExpression = Expression.Convert(resultExpression, typeof(bool));
				}
			}
			catch (Exception e)
			{
				// Any failure while building the late-bound call is rethrown as a general
				// exception, with the original exception kept as the inner exception.
				throw new Exception("Oops! A general error has occurred." +
							 "Contact our support team for more information" +
							 " or if you believe it's an error on our part: support@vendor.example", e);
			}
			return resultExpression;
		}

		#endregion Dynamic

		#region Static

		// The untouched left operand and its type are kept because a compound assignment must
		// write back to the original target, not to its widened form.
		Type originalLeftType = left.Type;
		Expression originalLeft = left;

		// The enum side, left first, is remembered so that arithmetic done on the underlying type
		// can be converted back to the enum at the end.
		Type toType = ReflectionHelper.IsEnumType(left.Type) ? left.Type : ReflectionHelper.IsEnumType(right.Type) ? right.Type : null;

		// Fix issue with numeric on enum like MyEnmu += 1;
		Type commonType = GetCommonNumericType(left.Type, right.Type);
		// typeEnum is set only when the common type is itself an enum; it then holds the
		// underlying integral type used for the actual operation.
		if (toType != null && commonType != null && commonType.IsEnum)
			typeEnum = commonType.GetEnumUnderlyingType();

		// A Nullable<> operand lifts the operator as in C#: both sides take the nullable form of
		// the common type of the underlying types, e.g. int? and decimal give decimal?.
		if (commonType == typeof(object) && (Nullable.GetUnderlyingType(left.Type) != null || Nullable.GetUnderlyingType(right.Type) != null))
		{
			// Lifting uses the common type of the underlying types and only applies when that type
			// is a value type, since only value types have a Nullable form.
			Type liftedType = GetCommonNumericType(Nullable.GetUnderlyingType(left.Type) ?? left.Type, Nullable.GetUnderlyingType(right.Type) ?? right.Type);
			if (liftedType != null && liftedType.IsValueType)
				commonType = typeof(Nullable<>).MakeGenericType(liftedType);
		}

		// An object common type means no numeric conversion applies, so operands are only aligned
		// here and the operator is built directly.
		if (commonType == typeof(object))
		{
			// A Nullable<> operand with no common value type, such as beside null, converts the
			// other side to its nullable type. When both are Nullable<>, no result is built here
			// and the generic path below handles them.
			if (ReflectionHelper.IsGenericInstance(left.Type) && left.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				// The non-nullable side, or a side with a different generic definition, is
				// converted to the nullable left type, and the result is built at once.
				if (!ReflectionHelper.IsGenericInstance(right.Type) ||
					left.Type.GetGenericTypeDefinition() != right.Type.GetGenericTypeDefinition())
				{
					right = Expression.Convert(right, left.Type);
					resultExpression = expressionMethod(left, right);
				}
			}
			else if (ReflectionHelper.IsGenericInstance(right.Type) && right.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				if (!ReflectionHelper.IsGenericInstance(left.Type) ||
					left.Type.GetGenericTypeDefinition() != right.Type.GetGenericTypeDefinition())
				{
					left = Expression.Convert(left, right.Type);
					resultExpression = expressionMethod(left, right);
				}
			}
			else if (!IsDynamicOrObject(left) && IsDynamicOrObject(right))
			{
				// A plain operand beside an object or dynamic one decides the type, and the object
				// side is cast to it.
				right = Expression.Convert(right, left.Type);
			}
			else if (!IsDynamicOrObject(right) && IsDynamicOrObject(left))
			{
				left = Expression.Convert(left, right.Type);
			}

			if (resultExpression == null)
			{
				// BuildBinaryOperator is tried only outside LINQ mode; when it is skipped or
				// returns null, the raw factory is used.
				if (!s.outermostScope.IsLinq)
					resultExpression = BuildBinaryOperator(s, n, left, right);

				if (resultExpression == null)
					resultExpression = expressionMethod(left, right);
			}
		}
		else
		{
			#region Date operator

			// Comparing a DateTime with a string gets a string common type; instead of comparing
			// as strings, the string side is parsed into a DateTime.
			if ((expressionMethod == Expression.Equal ||
				 expressionMethod == Expression.GreaterThan ||
				 expressionMethod == Expression.GreaterThanOrEqual ||
				 expressionMethod == Expression.LessThan ||
				 expressionMethod == Expression.LessThanOrEqual ||
				 expressionMethod == Expression.NotEqual) &&
				commonType == typeof(string) &&
				(left.Type == typeof(DateTime) || right.Type == typeof(DateTime)) &&
				(left.Type == typeof(string) || right.Type == typeof(string)))
			{
				if (left.Type == typeof(DateTime))
				{
					// The string is parsed with the invariant culture, so a literal such as
					// "2020-01-31" is read the same way on every machine.
					right = Expression.Call(
						typeof(Convert).GetMethod("ToDateTime", new[] { typeof(object), typeof(IFormatProvider) }),
						right, Expression.Constant(CultureInfo.InvariantCulture));
				}
				else if (right.Type == typeof(DateTime))
				{
					left = Expression.Call(typeof(Convert).GetMethod("ToDateTime", new[] { typeof(object), typeof(IFormatProvider) }), left, Expression.Constant(CultureInfo.InvariantCulture));
				}
			}

			#endregion Date operator

			else
			{
				#region Change childs type

				if (left.Type != commonType && commonType != null)
				{
					// A char constant can't be converted to string with Expression.Convert, so it
					// becomes a string constant through ToString, e.g. 'a' + "b" gets "a".
					if (commonType == typeof(string) && left is ConstantExpression && ((ConstantExpression)left).Type == typeof(char))
						left = Expression.Constant(((ConstantExpression)left).Value.ToString());
					else
						left = Expression.Convert(left, commonType);
				}

				if (right.Type != commonType && commonType != null)
				{
					if (commonType == typeof(string) && right is ConstantExpression && ((ConstantExpression)right).Type == typeof(char))
						right = Expression.Constant(((ConstantExpression)right).Value.ToString());
					else
						right = Expression.Convert(right, commonType);
				}

				#endregion Change childs type

				#region ULong detection

				// With no common type, a ulong beside a non-ulong constant is handled by turning
				// the constant into a ulong, as in x + 5 where 5 becomes 5UL.
				if (commonType == null &&
					!((leftConstant == null || ReflectionHelper.GetTypeCodeOf(leftConstant.Type) == TypeCode.UInt64) &&
					  (rightConstant == null || ReflectionHelper.GetTypeCodeOf(rightConstant.Type) == TypeCode.UInt64)) &&
					(ReflectionHelper.GetTypeCodeOf(left.Type) == TypeCode.UInt64 || ReflectionHelper.GetTypeCodeOf(right.Type) == TypeCode.UInt64))
				{
					// Only the left constant is tried when it exists and is not ulong; if it is
					// negative, it stays as it is and the right side is not checked.
					if (leftConstant != null && ReflectionHelper.GetTypeCodeOf(leftConstant.Type) != TypeCode.UInt64)
					{
						if (IsNonNegativeInteger(ReflectionHelper.GetTypeCodeOf(leftConstant.Type), leftConstant.Value))
							left = Expression.Constant(Convert.ToUInt64(leftConstant.Value), typeof(ulong));
					}
					else if (rightConstant != null && IsNonNegativeInteger(ReflectionHelper.GetTypeCodeOf(rightConstant.Type), rightConstant.Value))
						right = Expression.Constant(Convert.ToUInt64(rightConstant.Value), typeof(ulong));
				}

				#endregion ULong detection

				#region Enumerable

				// Enum operands of add, subtract, bitwise, equality and relational operators are
				// computed on the underlying type, e.g. both sides of Color | Color become int.
				if (commonType != null && commonType.IsEnum && toType != null && typeEnum != null)
				{
					if (n.Kind == SyntaxKind.AddExpression ||
						n.Kind == SyntaxKind.SubtractExpression ||
						n.Kind == SyntaxKind.BitwiseAndExpression ||
						n.Kind == SyntaxKind.BitwiseOrExpression ||
						n.Kind == SyntaxKind.ExclusiveOrExpression ||
						n.Kind == SyntaxKind.EqualsExpression ||
						n.Kind == SyntaxKind.NotEqualsExpression || n.Kind == SyntaxKind.GreaterThanExpression ||
						n.Kind == SyntaxKind.GreaterThanOrEqualExpression || n.Kind == SyntaxKind.LessThanExpression ||
						n.Kind == SyntaxKind.LessThanOrEqualExpression)
					{
						left = Expression.Convert(left, typeEnum);
						right = Expression.Convert(right, typeEnum);
					}
				}

				#endregion Enumerable
			}

			#region Final expression

			// A compound assignment whose left side was wrapped in a conversion can't be built
			// with the *Assign factory, because the target is no longer a variable; it is split
			// into the plain operator plus an assignment instead.
			if (typeEnum == null &&
				(expressionMethod == Expression.AddAssign ||
				 expressionMethod == Expression.AddAssignChecked ||
				 expressionMethod == Expression.AndAssign ||
				 expressionMethod == Expression.DivideAssign ||
				 expressionMethod == Expression.ModuloAssign ||
				 expressionMethod == Expression.ExclusiveOrAssign ||
				 expressionMethod == Expression.MultiplyAssign ||
				 expressionMethod == Expression.MultiplyAssignChecked ||
				 expressionMethod == Expression.OrAssign ||
				 expressionMethod == Expression.SubtractAssign || expressionMethod == Expression.SubtractAssignChecked) &&
				(left.NodeType == ExpressionType.Convert || left.NodeType == ExpressionType.ConvertChecked))
			{
				// Each compound factory is paired with its plain counterpart, with checked
				// variants staying checked.
				Func<Expression, Expression, Expression> binaryMethod = null;

				if (expressionMethod == Expression.AddAssign)
					binaryMethod = Expression.Add;
				else if (expressionMethod == Expression.AddAssignChecked)
					binaryMethod = Expression.AddChecked;
				else if (expressionMethod == Expression.AndAssign)
					binaryMethod = Expression.And;
				else if (expressionMethod == Expression.DivideAssign)
					binaryMethod = Expression.Divide;
				else if (expressionMethod == Expression.ModuloAssign)
					binaryMethod = Expression.Modulo;
				else if (expressionMethod == Expression.ExclusiveOrAssign)
					binaryMethod = Expression.ExclusiveOr;
				else if (expressionMethod == Expression.MultiplyAssign)
					binaryMethod = Expression.Multiply;
				else if (expressionMethod == Expression.MultiplyAssignChecked)
					binaryMethod = Expression.MultiplyChecked;
				else if (expressionMethod == Expression.OrAssign)
					binaryMethod = Expression.Or;
				else if (expressionMethod == Expression.SubtractAssign)
					binaryMethod = Expression.Subtract;
				else if (expressionMethod == Expression.SubtractAssignChecked)
					binaryMethod = Expression.SubtractChecked;

				try
				{
					// For short s; s += 1 with an int common type, this builds Add(Convert(s,
					// int), 1), which has type int.
					resultExpression = binaryMethod(left, right);
				}
				catch (Exception e)
				{
					throw ErrorMessages.CreateEvalException(e.Message, n);
				}

				try
				{
					// When the original left was itself a conversion from object, the result is
					// converted to that type, boxed back to object and written to the object-typed
					// operand.
					if (originalLeft is UnaryExpression && ((UnaryExpression)originalLeft).Operand.Type == typeof(object))
					{
						//Fix issue with object on enum
						Expression leftObject = ((UnaryExpression)originalLeft).Operand;

						resultExpression =
							AssignOrFallback(s, n, leftObject,
								Expression.Convert(Expression.Convert(resultExpression, originalLeftType), typeof(object)));
					}
					else
					{
						// The int result from the example above is narrowed back to short before
						// being assigned to s.
						resultExpression = Expression.Assign(originalLeft,
							Expression.Convert(resultExpression, originalLeftType));
					}
				}
				catch (Exception e)
				{
					throw ErrorMessages.CreateEvalException(e.Message, n);
				}
			}
			else
			{
				try
				{
					resultExpression = expressionMethod(left, right);
				}
				catch (Exception e)
				{
					throw ErrorMessages.CreateEvalException(e.Message, n);
				}
			}

			// When the result still has the common type, it is converted to the enum type toType,
			// or to its nullable form for a lifted result.
			if (toType != null && resultExpression.Type == commonType)
			{
				// A result still in the common type is brought back to the enum type; when the
				// common type is nullable, it goes to the enum's nullable form.
				resultExpression =
					Expression.Convert(resultExpression, Nullable.GetUnderlyingType(commonType) != null ? typeof(Nullable<>).MakeGenericType(toType) : toType);
			}
			else if (toType != null && typeEnum != null && resultExpression.Type == typeEnum && commonType != null && commonType.IsEnum)
			{
				// Arithmetic and bitwise results in the underlying type are converted back to the
				// enum, so Color | Color yields Color; comparisons already yield bool, so their
				// type never matches typeEnum and they are left alone.
				if (n.Kind == SyntaxKind.AddExpression ||
					n.Kind == SyntaxKind.SubtractExpression ||
					n.Kind == SyntaxKind.BitwiseAndExpression ||
					n.Kind == SyntaxKind.BitwiseOrExpression ||
					n.Kind == SyntaxKind.ExclusiveOrExpression ||
					n.Kind == SyntaxKind.EqualsExpression ||
					n.Kind == SyntaxKind.NotEqualsExpression || n.Kind == SyntaxKind.GreaterThanExpression ||
					n.Kind == SyntaxKind.GreaterThanOrEqualExpression || n.Kind == SyntaxKind.LessThanExpression ||
					n.Kind == SyntaxKind.LessThanOrEqualExpression)
				{
					resultExpression = Expression.Convert(resultExpression, commonType);
				}
			}

			#endregion Final expression
		}
		#endregion Static

		return resultExpression;
	}
}
