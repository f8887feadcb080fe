using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Dynamic;
using Z.Expressions;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeAnalysis;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Folds a binary operator on two nullable long constants. Lifted operators give null for
    /// arithmetic and bitwise results when either side is null, while comparisons give false (==
    /// and != compare null as a value). Returns null when the node kind is not handled, so the
    /// caller keeps the unfolded expression.
    /// </summary>
    internal static Expression FoldNullableInt64Binary(ExpressionScope excs, SyntaxNode syntaxNode, long? left, long? right)
    {
        switch (syntaxNode.Kind)
        {
            case SyntaxKind.AddExpression:
                // IsFoldingChecked selects checked arithmetic, so overflow throws
                // OverflowException at fold time instead of wrapping. For example, long.MaxValue +
                // 1 throws when it is true and gives long.MinValue when it is false.
                return Expression.Constant(excs.IsFoldingChecked ? checked(left + right) : left + right);
            case SyntaxKind.SubtractExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left - right) : left - right);
            case SyntaxKind.MultiplyExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left * right) : left * right);
            case SyntaxKind.DivideExpression:
                // The special case keeps long.MinValue / -1 from throwing OverflowException in
                // unchecked scope, returning long.MinValue the way unchecked two's-complement wrap
                // would; in checked scope the division throws. A null operand gives null, and a
                // zero divisor throws DivideByZeroException.
                return Expression.Constant(!excs.IsFoldingChecked && left == long.MinValue && right == -1 ? long.MinValue : left / right);
            case SyntaxKind.ModuloExpression:
                // A divisor of -1 always yields 0 and is short-circuited, because long.MinValue %
                // -1 throws OverflowException on .NET even though the result is defined. A null
                // left is not short-circuited, so it still folds to null.
                return Expression.Constant(left != null && right == -1 ? 0 : left % right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);

            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);

            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);

            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);

            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);

            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);

            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);

            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);

            case SyntaxKind.ExponentExpression:
                // Math.Pow works in double, so the folded constant is a double, not a long, and
                // large results lose precision past 2^53. A null operand folds to an untyped null
                // constant of type object.
                if (left != null && right != null)
                    return Expression.Constant(Math.Pow(left.Value, right.Value));

                return Expression.Constant(null);
        }

        return null;
    }

    /// <summary>
    /// Non-nullable counterpart of FoldNullableInt64Binary with the same overflow rules. Returns
    /// null for unhandled kinds.
    /// </summary>
    internal static Expression FoldInt64Binary(ExpressionScope excs, SyntaxNode syntaxNode, long left, long right)
    {
        switch (syntaxNode.Kind)
        {
            case SyntaxKind.AddExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left + right) : left + right);
            case SyntaxKind.SubtractExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left - right) : left - right);
            case SyntaxKind.MultiplyExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left * right) : left * right);
            case SyntaxKind.DivideExpression:
                return Expression.Constant(!excs.IsFoldingChecked && left == long.MinValue && right == -1 ? long.MinValue : left / right);
            case SyntaxKind.ModuloExpression:
                return Expression.Constant(right == -1 ? 0 : left % right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);

            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);

            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);

            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);

            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);

            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);

            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);

            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);

            case SyntaxKind.ExponentExpression:
                return Expression.Constant(Math.Pow(left, right));
        }

        return null;
    }
    /// <summary>
    /// C# masks a long shift count to its low 6 bits, so 1L &lt;&lt; 65 gives 2. Right shift is
    /// arithmetic and keeps the sign: -8L &gt;&gt; 1 gives -4. The checked setting has no effect on
    /// shifts.
    /// </summary>
    internal static Expression FoldInt64Shift(ExpressionScope excs, SyntaxNode syntaxNode, long left, int right)
    {
        switch (syntaxNode.Kind)
        {
            case SyntaxKind.LeftShiftExpression:
                return Expression.Constant(left << right);

            case SyntaxKind.RightShiftExpression:
                return Expression.Constant(left >> right);
        }

        return null;
    }

    internal static Expression FoldInt64Unary(ExpressionScope excs, SyntaxNode syntaxNode, long right)
    {
        switch (syntaxNode.Kind)
        {
            case SyntaxKind.UnaryMinusExpression:
                // Negation is written as 0L - right so the checked context applies: -long.MinValue
                // throws in checked scope and stays long.MinValue otherwise.
                return Expression.Constant(excs.IsFoldingChecked ? checked(0L - right) : -right);

            case SyntaxKind.UnaryPlusExpression:
                return Expression.Constant(right);

            case SyntaxKind.BitwiseNotExpression:
                return Expression.Constant(~right);
        }

        return null;
    }

    /// <summary>
    /// Unsigned operands have no MinValue/-1 case, so division and modulo need no special handling.
    /// Subtraction below zero throws in checked scope and wraps otherwise, for example 0 - 1
    /// becomes ulong.MaxValue.
    /// </summary>
    internal static Expression FoldNullableUInt64Binary(ExpressionScope excs, SyntaxNode syntaxNode, ulong? left, ulong? right)
    {
        switch (syntaxNode.Kind)
        {
            case SyntaxKind.AddExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left + right) : left + right);
            case SyntaxKind.SubtractExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left - right) : left - right);
            case SyntaxKind.MultiplyExpression:
                return Expression.Constant(excs.IsFoldingChecked ? checked(left * right) : left * right);
            case SyntaxKind.ModuloExpression:
                return Expression.Constant(left % right);
            case SyntaxKind.DivideExpression:
                return Expression.Constant(left / right);
            case SyntaxKind.BitwiseAndExpression:
                return Expression.Constant(left & right);
            case SyntaxKind.BitwiseOrExpression:
                return Expression.Constant(left | right);

            case SyntaxKind.ExclusiveOrExpression:
                return Expression.Constant(left ^ right);

            case SyntaxKind.EqualsExpression:
                return Expression.Constant(left == right);

            case SyntaxKind.NotEqualsExpression:
                return Expression.Constant(left != right);

            case SyntaxKind.LessThanExpression:
                return Expression.Constant(left < right);

            case SyntaxKind.GreaterThanExpression:
                return Expression.Constant(left > right);

            case SyntaxKind.LessThanOrEqualExpression:
                return Expression.Constant(left <= right);

            case SyntaxKind.GreaterThanOrEqualExpression:
                return Expression.Constant(left >= right);

            case SyntaxKind.ExponentExpression:
                if (left != null && right != null)
                    return Expression.Constant(Math.Pow(left.Value, right.Value));

                return Expression.Constant(null);
        }

        return null;
    }
}
