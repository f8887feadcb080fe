using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeCompiler.CSharp;

/// <summary>
/// Class ConstantFolder.
/// </summary>
internal static partial class ConstantFolder
{
  internal static readonly MethodInfo ChangeTypeMethod;
  internal static readonly MethodInfo ConvertValueMethod;
  internal static ConcurrentDictionary<string, CallSite> BinaryCallSiteCache;
  internal static ConcurrentDictionary<string, CallSite> MemberCallSiteCache;
  internal static ConcurrentDictionary<string, CallSite> DecrementCallSites;
  internal static ConcurrentDictionary<string, CallSite> IndexCallSiteCache;
  internal static ConcurrentDictionary<string, CallSite> BinaryCallSites;
  internal static ConcurrentDictionary<string, Delegate> DelegateCache;
  internal static ConcurrentDictionary<string, CallSite> InvokeCallSiteCache;
  internal static ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> UnaryCallSiteCache;

  /// <summary>
  /// Evaluates the operator.
  /// </summary>
  /// <param name="scope">The scope.</param>
  /// <param name="node">The node.</param>
  /// <param name="constantExpression1">The constant expression1.</param>
  /// <param name="constantExpression2">The constant expression2.</param>
  /// <returns>Expression.</returns>
  /// <exception cref="System.OverflowException">Evaluation of the decimal constant expression failed
  /// or
  /// The operation overflows at compile time in checked mode</exception>
  internal static Expression FoldBinaryExpression(ExpressionScope scope, SyntaxNode node, ConstantExpression constantExpression1, ConstantExpression constantExpression2)
  {
    ErrorMessages.RequireExpression(constantExpression1, node);
    ErrorMessages.RequireExpression(constantExpression2, node);

    // The left operand's enum type wins when both sides are enums; it is the type given back to
    // the result afterwards.
    var hasEnum = ReflectionHelper.IsEnumType(constantExpression1.Type) ? constantExpression1.Type : ReflectionHelper.IsEnumType(constantExpression2.Type) ? constantExpression2.Type : null;

    // Item1 is the common type code both operands are converted to, and Item2 is set when either
    // side is nullable, which selects the nullable fold for that type.
    var typeCodes = GetConstantTypeCodes(constantExpression1, constantExpression2);
    var typeCode1 = ReflectionHelper.GetTypeCodeOf(constantExpression1.Type);
    var typeCode2 = ReflectionHelper.GetTypeCodeOf(constantExpression2.Type);

    // With an enum operand only addition, subtraction, the bitwise operators and comparisons are
    // folded; any other operator falls through to the "cannot be applied" error.
    var canApplyOperator = hasEnum == null || node.Kind == SyntaxKind.AddExpression || node.Kind == SyntaxKind.SubtractExpression || node.Kind == SyntaxKind.BitwiseAndExpression || node.Kind == SyntaxKind.BitwiseOrExpression || node.Kind == SyntaxKind.ExclusiveOrExpression || node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression || node.Kind == SyntaxKind.GreaterThanExpression || node.Kind == SyntaxKind.GreaterThanOrEqualExpression || node.Kind == SyntaxKind.LessThanExpression || node.Kind == SyntaxKind.LessThanOrEqualExpression;

    Expression result;

    if (canApplyOperator)
    {
      try
      {
        switch (typeCodes.Item1)
        {
          case TypeCode.Boolean:
            // Boolean and char have no nullable fold here, so a nullable operand gives null and
            // ends in the "cannot be applied" error.
            result = typeCodes.Item2 ? null : FoldBooleanOperator(scope, node, typeCode1 == typeCodes.Item1 ? (bool)constantExpression1.Value : Convert.ToBoolean(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (bool)constantExpression2.Value : Convert.ToBoolean(constantExpression2.Value));
            break;
          case TypeCode.Char:
            result = typeCodes.Item2 ? null : FoldCharOperator(scope, node, typeCode1 == typeCodes.Item1 ? (char)constantExpression1.Value : Convert.ToChar(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (char)constantExpression2.Value : Convert.ToChar(constantExpression2.Value));
            break;
          case TypeCode.Int32:
            if (typeCodes.Item2)
            {
              // A null value is kept as null rather than passed to Convert, which would turn it
              // into zero; only a non-null operand of another type is converted.
              int? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToInt32(constantExpression1.Value) : (int?)constantExpression1.Value;
              int? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToInt32(constantExpression2.Value) : (int?)constantExpression2.Value;
              result = FoldNullableIntOperator(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              // An operand already of the common type is unboxed directly; the other is widened
              // with Convert, which can throw OverflowException, for example a ulong above
              // int.MaxValue.
              result = FoldIntBinary(scope, node, typeCode1 == typeCodes.Item1 ? (int)constantExpression1.Value : Convert.ToInt32(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (int)constantExpression2.Value : Convert.ToInt32(constantExpression2.Value));
            }
            break;
          case TypeCode.UInt32:
            if (typeCodes.Item2)
            {
              uint? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToUInt32(constantExpression1.Value) : (uint?)constantExpression1.Value;
              uint? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToUInt32(constantExpression2.Value) : (uint?)constantExpression2.Value;
              result = FoldNullableUintBinary(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = FoldUintBinary(scope, node, typeCode1 == typeCodes.Item1 ? (uint)constantExpression1.Value : Convert.ToUInt32(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (uint)constantExpression2.Value : Convert.ToUInt32(constantExpression2.Value));
            }
            break;
          case TypeCode.Int64:
            if (typeCodes.Item2)
            {
              long? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToInt64(constantExpression1.Value) : (long?)constantExpression1.Value;
              long? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToInt64(constantExpression2.Value) : (long?)constantExpression2.Value;
              result = FoldNullableInt64Binary(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = FoldInt64Binary(scope, node, typeCode1 == typeCodes.Item1 ? (long)constantExpression1.Value : Convert.ToInt64(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (long)constantExpression2.Value : Convert.ToInt64(constantExpression2.Value));
            }
            break;
          case TypeCode.UInt64:
            if (typeCodes.Item2)
            {
              ulong? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToUInt64(constantExpression1.Value) : (ulong?)constantExpression1.Value;
              ulong? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToUInt64(constantExpression2.Value) : (ulong?)constantExpression2.Value;
              result = FoldNullableUInt64Binary(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = FoldUlongBinary(scope, node, typeCode1 == typeCodes.Item1 ? (ulong)constantExpression1.Value : Convert.ToUInt64(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (ulong)constantExpression2.Value : Convert.ToUInt64(constantExpression2.Value));
            }
            break;
          case TypeCode.Single:
            if (typeCodes.Item2)
            {
              float? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToSingle(constantExpression1.Value) : (float?)constantExpression1.Value;
              float? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToSingle(constantExpression2.Value) : (float?)constantExpression2.Value;
              result = FoldNullableFloatBinary(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = FoldFloatBinary(scope, node, typeCode1 == typeCodes.Item1 ? (float)constantExpression1.Value : Convert.ToSingle(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (float)constantExpression2.Value : Convert.ToSingle(constantExpression2.Value));
            }
            break;
          case TypeCode.Double:
            if (typeCodes.Item2)
            {
              double? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToDouble(constantExpression1.Value) : (double?)constantExpression1.Value;
              double? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToDouble(constantExpression2.Value) : (double?)constantExpression2.Value;
              result = BinaryNullableDouble(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = BinaryDouble(scope, node, typeCode1 == typeCodes.Item1 ? (double)constantExpression1.Value : Convert.ToDouble(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (double)constantExpression2.Value : Convert.ToDouble(constantExpression2.Value));
            }
            break;
          case TypeCode.Decimal:
            if (typeCodes.Item2)
            {
              decimal? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToDecimal(constantExpression1.Value) : (decimal?)constantExpression1.Value;
              decimal? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToDecimal(constantExpression2.Value) : (decimal?)constantExpression2.Value;
              result = BinaryNullableDecimal(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = BinaryDecimal(scope, node, typeCode1 == typeCodes.Item1 ? (decimal)constantExpression1.Value : Convert.ToDecimal(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (decimal)constantExpression2.Value : Convert.ToDecimal(constantExpression2.Value));
            }
            break;
          case TypeCode.DateTime:
            if (typeCodes.Item2)
            {
              DateTime? nullableValue1 = typeCode1 != typeCodes.Item1 && constantExpression1.Value != null ? Convert.ToDateTime(constantExpression1.Value) : (DateTime?)constantExpression1.Value;
              DateTime? nullableValue2 = typeCode2 != typeCodes.Item1 && constantExpression2.Value != null ? Convert.ToDateTime(constantExpression2.Value) : (DateTime?)constantExpression2.Value;
              result = NullableDateTimeBinary(scope, node, nullableValue1, nullableValue2);
            }
            else
            {
              result = DateTimeBinary(scope, node, typeCode1 == typeCodes.Item1 ? (DateTime)constantExpression1.Value : Convert.ToDateTime(constantExpression1.Value), typeCode2 == typeCodes.Item1 ? (DateTime)constantExpression2.Value : Convert.ToDateTime(constantExpression2.Value));
            }
            break;
          // Concatenation with a non-string operand turns that operand into text, so "a" + 1 folds
          // to "a1".
          case TypeCode.String:
            if (typeCodes.Item2)
            {
              // Nullable operands of a string operation are not folded and end in the "cannot be
              // applied" error.
              result = null;
            }
            else
            {
              // A char operand is turned into a one-character string first so that 'a' == "a"
              // compares as strings.
              if (constantExpression1.Type == typeof(char))
              {
                constantExpression1 = Expression.Constant(constantExpression1.Value.ToString());
              }

              if (constantExpression2.Type == typeof(char))
              {
                constantExpression2 = Expression.Constant(constantExpression2.Value.ToString());
              }

              // Equality between a string and a type other than char is refused rather than
              // compared by text, so "1" == 1 is an error instead of true.
              if ((node.Kind == SyntaxKind.EqualsExpression || node.Kind == SyntaxKind.NotEqualsExpression) && (constantExpression1.Type != typeof(string) || constantExpression2.Type != typeof(string)))
              {
                result = null;
              }
              else
              {
                // The typeCode checks use the codes taken before the char substitution, so a
                // former char operand goes through ToString, which gives the same text.
                result = StringBinary(scope, node, typeCode1 == typeCodes.Item1 ? (string)constantExpression1.Value : constantExpression1.Value.ToString(), typeCode2 == typeCodes.Item1 ? (string)constantExpression2.Value : constantExpression2.Value.ToString());
              }
            }
            break;
          default:
            // Type codes with no fold here, such as Object, produce null and so the "cannot be
            // applied" error.
            result = null;
            break;
        }
      }
      catch (OverflowException)
      {
        if (typeCodes.Item1 == TypeCode.Decimal)
        { throw new OverflowException("Evaluation of the decimal constant expression failed", ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node)); }

        throw new OverflowException("The operation overflows at compile time in checked mode", ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node));
      }
    }
    else
    {
      result = null;
    }

    // Any null result, from an unsupported type, a refused operator or a fold that gives null,
    // becomes one EvalException naming the operator and both operand types.
    if (result == null)
    {
      var innerException = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
      throw new EvalException(ErrorMessages.CreateFormattedErrorWithTypes("Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'", node.Token.ToString(), constantExpression1.Type, constantExpression2.Type, node), innerException);
    }

    // Check enum
    if (hasEnum != null && ReflectionHelper.GetTypeCodeOf(result.Type) == typeCodes.Item1)
    {
      // Enum minus enum of the same kind yields the underlying number, so only that case keeps the
      // plain result; every other allowed operator with an enum operand is boxed back into the
      // enum type.
      if (node.Kind != SyntaxKind.SubtractExpression || !ReflectionHelper.IsEnumType(constantExpression1.Type) || !ReflectionHelper.IsEnumType(constantExpression2.Type))
      {
        result = Expression.Constant(Enum.ToObject(hasEnum, ((ConstantExpression)result).Value));
      }
    }

    return result;
  }

  /// <summary>
  /// Evaluates the shift operator.
  /// </summary>
  /// <param name="scope">The scope.</param>
  /// <param name="node">The node.</param>
  /// <param name="constantExpression1">The constant expression1.</param>
  /// <param name="constantExpression2">The constant expression2.</param>
  /// <returns>Expression.</returns>
  internal static Expression FoldTypedOperation(ExpressionScope scope, SyntaxNode node, ConstantExpression constantExpression1, ConstantExpression constantExpression2)
  {
    // Folds a shift whose right operand is an int count; the left operand picks the fold by its
    // own type code, with no common type taken from both sides.
    ErrorMessages.RequireExpression(constantExpression1, node);
    ErrorMessages.RequireExpression(constantExpression2, node);

    var type1 = ReflectionHelper.GetTypeCodeOf(constantExpression1.Type);
    // The shift count is always made an int; a value outside the int range throws
    // OverflowException here, before the try block, so it gets no expression context.
    var value2 = constantExpression2.Type == typeof(int) ? (int)constantExpression2.Value : Convert.ToInt32(constantExpression2.Value);

    Expression result;

    // Shifts are never folded when either operand is an enum, and end in the "cannot be applied"
    // error.
    if (!ReflectionHelper.IsEnumType(constantExpression1.Type) && !ReflectionHelper.IsEnumType(constantExpression2.Type))
    {
      try
      {
        switch (type1)
        {
          case TypeCode.Boolean:
            result = BuildNullExpression(scope, node, (bool)constantExpression1.Value, value2);
            break;
          case TypeCode.Char:
            result = FoldShiftOperator(scope, node, (char)constantExpression1.Value, value2);
            break;
          // Types narrower than int are widened to int first, so their shifts produce an int, for
          // example (byte)1 << 9 gives 512.
          case TypeCode.SByte:
          case TypeCode.Byte:
          case TypeCode.Int16:
          case TypeCode.UInt16:
            result = FoldIntBinary(scope, node, Convert.ToInt32(constantExpression1.Value), value2);
            break;
          case TypeCode.Int32:
            result = FoldIntBinary(scope, node, (int)constantExpression1.Value, value2);
            break;
          case TypeCode.UInt32:
            result = FoldUintShift(scope, node, (uint)constantExpression1.Value, value2);
            break;
          case TypeCode.Int64:
            result = FoldInt64Shift(scope, node, (long)constantExpression1.Value, value2);
            break;
          case TypeCode.UInt64:
            result = FoldUlongShift(scope, node, (ulong)constantExpression1.Value, value2);
            break;
          case TypeCode.Single:
            result = FoldFloatBinary(scope, node, (float)constantExpression1.Value, value2);
            break;
          case TypeCode.Double:
            result = BinaryDouble(scope, node, (double)constantExpression1.Value, value2);
            break;
          case TypeCode.Decimal:
            // The int count is widened to decimal so the decimal fold can take it; the decimal
            // fold decides whether a shift applies.
            result = BinaryDecimal(scope, node, (decimal)constantExpression1.Value, (decimal)value2);
            break;
          case TypeCode.String:
            result = StringIntBinary(scope, node, (string)constantExpression1.Value, value2);
            break;
          default:
            result = null;
            break;
        }
      }
      catch (OverflowException)
      { throw new OverflowException("The operation overflows at compile time in checked mode", ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node)); }
    }
    else
    {
      result = null;
    }

    // A null count, as in 1 << null, lifts the shift: the result is null of the nullable result
    // type, not the left value shifted by zero.
    if (result != null && constantExpression2.Value == null && result.Type.IsValueType)
    {
      result = Expression.Constant(null, typeof(Nullable<>).MakeGenericType(result.Type));
    }

    // As in the binary fold, a null result becomes the "cannot be applied" EvalException with both
    // operand types.
    if (result == null)
    {
      var innerException = ErrorMessages.CreateErrorWithContext("The error occurred for expression \"{0}\" at position {1} near \"{2}\".", node);
      throw new EvalException(ErrorMessages.CreateFormattedErrorWithTypes("Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'", node.Token.ToString(), constantExpression1.Type, constantExpression2.Type, node), innerException);
    }

    return result;
  }
}
