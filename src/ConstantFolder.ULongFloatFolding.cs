/*
 * Computes compile-time results for operators applied to constant ulong, float and nullable float
 * operands, and wraps each result in a LINQ ConstantExpression. Each method switches on the Kind
 * of the operator node, evaluates the matching C# operator on the given values, and returns null
 * for any kind it does not handle. The scope is read only for IsFoldingChecked. The unary minus
 * path also inspects the operator node's operand token.
 */
using System;
using System.Linq.Expressions;

using Z.Expressions;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeAnalysis;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Folds a binary operator over two ulong values. Comparisons yield bool constants and
    /// exponentiation yields a double constant. Every other handled operator yields a ulong
    /// constant.
    /// </summary>
    internal static Expression FoldUlongBinary(ExpressionScope scope, SyntaxNode operatorExpression, UInt64 operand, UInt64 other)
    {
            switch (operatorExpression.Kind)
            {
                case SyntaxKind.AddExpression:
                    // When IsFoldingChecked is set, overflow throws OverflowException during
                    // folding (for example ulong.MaxValue + 1); otherwise the sum wraps to 0.
                    return Expression.Constant(scope.IsFoldingChecked ? checked(operand + other) : operand + other);
                // Under IsFoldingChecked, 3UL - 5UL throws OverflowException. Otherwise it wraps
                // to ulong.MaxValue - 1.
                case SyntaxKind.SubtractExpression:
                    return Expression.Constant(scope.IsFoldingChecked ? checked(operand - other) : operand - other);
                case SyntaxKind.MultiplyExpression:
                    return Expression.Constant(scope.IsFoldingChecked ? checked(operand * other) : operand * other);
                // Division and modulo are never checked, but a zero divisor still throws
                // DivideByZeroException while folding. Division truncates, so 7UL / 2UL folds to
                // 3.
                case SyntaxKind.ModuloExpression:
                    return Expression.Constant(operand % other);
                case SyntaxKind.DivideExpression:
                    return Expression.Constant(operand / other);
                case SyntaxKind.BitwiseAndExpression:
                    return Expression.Constant(operand & other);
                case SyntaxKind.BitwiseOrExpression:
                    return Expression.Constant(operand | other);
                case SyntaxKind.ExclusiveOrExpression:
                    return Expression.Constant(operand ^ other);
                case SyntaxKind.EqualsExpression:
                    return Expression.Constant(operand == other);
                case SyntaxKind.NotEqualsExpression:
                    return Expression.Constant(operand != other);
                case SyntaxKind.LessThanExpression:
                    return Expression.Constant(operand < other);
                case SyntaxKind.GreaterThanExpression:
                    return Expression.Constant(operand > other);
                case SyntaxKind.LessThanOrEqualExpression:
                    return Expression.Constant(operand <= other);
                case SyntaxKind.GreaterThanOrEqualExpression:
                    return Expression.Constant(operand >= other);

                case SyntaxKind.ExponentExpression:

                    // Math.Pow converts both ulongs to double, so the constant is a double (2 and
                    // 10 fold to 1024.0). Values above 2^53 may lose precision in that conversion.
                    return Expression.Constant(Math.Pow(operand, other));

                default:
                    // Returns null for any operator kind that is not listed above.
                    return default(ConstantExpression);
            }
    }

    /// <summary>
    /// Folds shifts where the count is an int. C# masks a ulong shift count to its low six bits, so
    /// 1UL &lt;&lt; 65 folds to 2, the same as 1UL &lt;&lt; 1.
    /// </summary>
    internal static Expression FoldUlongShift(ExpressionScope scope, SyntaxNode operatorExpression, UInt64 operand, int other)
    {
        switch (operatorExpression.Kind)
        {
            case SyntaxKind.LeftShiftExpression:
                return Expression.Constant(operand << other);
            case SyntaxKind.RightShiftExpression:
                return Expression.Constant(operand >> other);
            default:
                return default;
        }
    }

    /// <summary>
    /// Folds a unary operator over a ulong value.
    /// </summary>
    internal static Expression FoldUlongUnary(ExpressionScope scope, SyntaxNode operatorExpression, UInt64 operand)
    {
        switch (operatorExpression.Kind)
        {
            case SyntaxKind.UnaryMinusExpression:
                // 9223372036854775808 is 2^63, which fits ulong but not long, while its negation
                // is exactly long.MinValue. The case is accepted only when the operand is a plain
                // Number literal whose suffix kind is None or NumberL.
                if (operand == 9223372036854775808
                    && operatorExpression.Left.Target.Kind == SyntaxKind.Number
                    && (operatorExpression.Left.Target.Token.SuffixKind == SyntaxKind.None || operatorExpression.Left.Target.Token.SuffixKind == SyntaxKind.NumberL))
                {
                    return Expression.Constant(long.MinValue);
                }
                // Negating any other ulong value is not folded.
                return default(ConstantExpression);
            case SyntaxKind.UnaryPlusExpression:
                return Expression.Constant(operand);
            case SyntaxKind.BitwiseNotExpression:
                // Flips all 64 bits, so ~0UL folds to ulong.MaxValue.
                return Expression.Constant(~operand);
            default:
                return default(ConstantExpression);
        }
    }

    /// <summary>
    /// Uses C# lifted operators: if either side is null, arithmetic yields null and ordering
    /// comparisons yield false. Expression.Constant takes the result as object, so a non-null value
    /// becomes a float-typed constant, and a null result becomes a null constant of type object.
    /// </summary>
    internal static Expression FoldNullableFloatBinary(ExpressionScope scope, SyntaxNode operatorExpression, Nullable<Single> operand, Nullable<Single> other)
    {
        switch (operatorExpression.Kind)
        {
            case SyntaxKind.AddExpression:
                // Float arithmetic never throws on overflow, so both branches give the same
                // result. For example, 3e38f + 3e38f folds to positive infinity.
                return Expression.Constant(scope.IsFoldingChecked ? operand + other : operand + other);
            case SyntaxKind.SubtractExpression:
                return Expression.Constant(scope.IsFoldingChecked ? operand - other : operand - other);
            case SyntaxKind.MultiplyExpression:
                return Expression.Constant(scope.IsFoldingChecked ? operand * other : operand * other);
            case SyntaxKind.DivideExpression:
                return Expression.Constant(operand / other);
            case SyntaxKind.ModuloExpression:
                return Expression.Constant(operand % other);
            case SyntaxKind.EqualsExpression:
                // With lifted equality, null == null folds to true and null != 1f folds to true.
                return Expression.Constant(operand == other);
            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(operand != other);
            case SyntaxKind.LessThanExpression:
                return Expression.Constant(operand < other);
            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(operand > other);
            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(operand <= other);
            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(operand >= other);

            case SyntaxKind.ExponentExpression:
                // Math.Pow has no lifted form, so the values are unwrapped only when both are
                // present. The result is a double constant.
                if (operand.HasValue && other.HasValue)
                {
                    return Expression.Constant(Math.Pow(operand.Value, other.Value));

                }
                else
                {
                    // Expression.Constant(null) has type object, not float? or double?.
                    return Expression.Constant(null);
                }

            default:
                return default(ConstantExpression);
        }
    }

    /// <summary>
    /// Folds a binary operator over two non-nullable floats. Division by zero yields infinity or
    /// NaN rather than throwing, and 5.5f % 2f folds to 1.5f.
    /// </summary>
    internal static Expression FoldFloatBinary(ExpressionScope scope, SyntaxNode operatorExpression, Single operand, Single other)
    {
            switch (operatorExpression.Kind)
            {
                case SyntaxKind.AddExpression:
                    return Expression.Constant(scope.IsFoldingChecked ? operand + other : operand + other);
                case SyntaxKind.SubtractExpression:
                    return Expression.Constant(scope.IsFoldingChecked ? operand - other : operand - other);
                case SyntaxKind.MultiplyExpression:
                    return Expression.Constant(scope.IsFoldingChecked ? operand * other : operand * other);
                case SyntaxKind.DivideExpression:
                    return Expression.Constant(operand / other);
                case SyntaxKind.ModuloExpression:
                    return Expression.Constant(operand % other);
                case SyntaxKind.EqualsExpression:
                    return Expression.Constant(operand == other);
                case SyntaxKind.NotEqualsExpression:
                    return Expression.Constant(operand != other);
                case SyntaxKind.LessThanExpression:
                    return Expression.Constant(operand < other);
                case SyntaxKind.GreaterThanExpression:
                    return Expression.Constant(operand > other);
                case SyntaxKind.LessThanOrEqualExpression:
                    return Expression.Constant(operand <= other);
                case SyntaxKind.GreaterThanOrEqualExpression:
                    return Expression.Constant(operand >= other);

                case SyntaxKind.ExponentExpression:

                    // Both floats widen to double, so the constant is a double rather than a
                    // float.
                    return Expression.Constant(Math.Pow(operand, other));

                default:
                    return default(ConstantExpression);
            }
    }

    /// <summary>
    /// Takes a bool and an int and always returns null, so no operator is folded for this operand
    /// pair.
    /// </summary>
    internal static Expression FoldBoolIntOperands(ExpressionScope scope, SyntaxNode operatorExpression, Boolean operand, int other)
    {
        return default(ConstantExpression);
    }

    /// <summary>
    /// Folds unary plus and minus over a float. Negation flips the sign bit, so -(0f) folds to
    /// negative zero and negating NaN stays NaN.
    /// </summary>
    internal static Expression FoldFloatUnary(ExpressionScope scope, SyntaxNode operatorExpression, Single operand)
    {
        switch (operatorExpression.Kind)
        {
            case SyntaxKind.UnaryPlusExpression:
                return Expression.Constant(operand);

            case SyntaxKind.UnaryMinusExpression:
                return Expression.Constant(-operand);

            default:
                // Any other unary kind, including bitwise not, is not folded and returns null.
                return default(ConstantExpression);
        }
    }
}
