/*
 * Folds operator nodes whose operands are already known int, uint or uint? values into
 * System.Linq.Expressions constants, choosing the operation by switching on the node's SyntaxKind.
 * Each method gets the node together with its evaluated operand values and returns null for a kind
 * it does not handle, so the caller can keep that node unfolded. The only thing read from
 * ExpressionScope is IsFoldingChecked, which decides whether add, subtract, multiply and negation
 * throw OverflowException or wrap. Shift counts for uint arrive as a separate int, so shifts are
 * folded apart from the other uint binary operators. No exception raised while folding, such as a
 * zero divisor or a checked overflow, is caught here.
 */
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp;
using System;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Returns null for a node kind that is not listed, so the caller can leave the node unfolded.
    /// With IsFoldingChecked, add, subtract and multiply throw OverflowException on overflow;
    /// otherwise they wrap, so int.MaxValue + 1 gives int.MinValue. For division, int.MinValue / -1
    /// folds to int.MinValue only on the unchecked path, while the checked path throws
    /// OverflowException. Modulo by -1 is folded to 0 directly because int.MinValue % -1 would
    /// throw. A zero divisor throws DivideByZeroException. Shift counts use only their low 5 bits,
    /// so 1 &lt;&lt; 33 gives 2. Exponent yields a double, not an int.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldIntBinary(
      ExpressionScope scope,
      SyntaxNode node,
      int leftValue,
      int rightValue) => node.Kind switch
      {
          SyntaxKind.AddExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue + rightValue)
              : leftValue + rightValue),

          SyntaxKind.SubtractExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue - rightValue)
              : leftValue - rightValue),

          SyntaxKind.MultiplyExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue * rightValue)
              : leftValue * rightValue),

          SyntaxKind.DivideExpression
            => !scope.IsFoldingChecked && leftValue == int.MinValue && rightValue == -1
              ? System.Linq.Expressions.Expression.Constant(int.MinValue)
              : System.Linq.Expressions.Expression.Constant(leftValue / rightValue),

          SyntaxKind.ModuloExpression
            => rightValue != -1
              ? System.Linq.Expressions.Expression.Constant(leftValue % rightValue)
              : System.Linq.Expressions.Expression.Constant(0),

          SyntaxKind.LeftShiftExpression
            => System.Linq.Expressions.Expression.Constant(leftValue << rightValue),

          SyntaxKind.RightShiftExpression
            => System.Linq.Expressions.Expression.Constant(leftValue >> rightValue),

          SyntaxKind.BitwiseAndExpression
            => System.Linq.Expressions.Expression.Constant(leftValue & rightValue),

          SyntaxKind.BitwiseOrExpression
            => System.Linq.Expressions.Expression.Constant(leftValue | rightValue),

          SyntaxKind.ExclusiveOrExpression
            => System.Linq.Expressions.Expression.Constant(leftValue ^ rightValue),

          SyntaxKind.EqualsExpression
            => System.Linq.Expressions.Expression.Constant(leftValue == rightValue),

          SyntaxKind.NotEqualsExpression
            => System.Linq.Expressions.Expression.Constant(leftValue != rightValue),

          SyntaxKind.LessThanExpression
            => System.Linq.Expressions.Expression.Constant(leftValue < rightValue),

          SyntaxKind.GreaterThanExpression
            => System.Linq.Expressions.Expression.Constant(leftValue > rightValue),

          SyntaxKind.LessThanOrEqualExpression
            => System.Linq.Expressions.Expression.Constant(leftValue <= rightValue),

          SyntaxKind.GreaterThanOrEqualExpression
            => System.Linq.Expressions.Expression.Constant(leftValue >= rightValue),

          SyntaxKind.ExponentExpression
            => System.Linq.Expressions.Expression.Constant(Math.Pow(leftValue, rightValue)),
          _ => null,
      };

    /// <summary>
    /// Negation under IsFoldingChecked throws OverflowException for int.MinValue; otherwise it
    /// wraps back to int.MinValue. Bitwise not of 0 gives -1.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldIntUnary(
      ExpressionScope scope,
      SyntaxNode node,
      int value) => node.Kind switch
      {
          SyntaxKind.UnaryMinusExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(0 - value)
              : -value),
          SyntaxKind.UnaryPlusExpression
            => System.Linq.Expressions.Expression.Constant(value),
          SyntaxKind.BitwiseNotExpression
            => System.Linq.Expressions.Expression.Constant(~value),
          _ => null,
      };

    /// <summary>
    /// Folds uint? operands with C# lifted operators, so arithmetic and bitwise kinds give null
    /// when either side is null, and give a value otherwise. Every result is passed as object, so a
    /// present value is boxed as a plain uint and a missing one as a null reference. With both
    /// values present, checked add, subtract and multiply throw on overflow and the unchecked forms
    /// wrap, so 0u - 1u gives 4294967295. Equals gives true when both sides are null and false when
    /// only one is; NotEquals is its negation. All four relational kinds give false if either side
    /// is null. Exponent yields a null constant if either side is missing, otherwise a double, so 2
    /// and 10 give 1024.0. Shift kinds are not listed and return null.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldNullableUintBinary(
      ExpressionScope scope,
      SyntaxNode node,
      uint? leftValue,
      uint? rightValue) => node.Kind switch
      {
          SyntaxKind.AddExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue + rightValue)
              : leftValue + rightValue),

          SyntaxKind.SubtractExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue - rightValue)
              : leftValue - rightValue),

          SyntaxKind.MultiplyExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue * rightValue)
              : leftValue * rightValue),

          SyntaxKind.DivideExpression
            => System.Linq.Expressions.Expression.Constant(leftValue / rightValue),

          SyntaxKind.ModuloExpression
            => System.Linq.Expressions.Expression.Constant(leftValue % rightValue),

          SyntaxKind.BitwiseAndExpression
            => System.Linq.Expressions.Expression.Constant(leftValue & rightValue),

          SyntaxKind.BitwiseOrExpression
            => System.Linq.Expressions.Expression.Constant(rightValue | leftValue),

          SyntaxKind.ExclusiveOrExpression
            => System.Linq.Expressions.Expression.Constant(leftValue ^ rightValue),

          SyntaxKind.EqualsExpression
            => System.Linq.Expressions.Expression.Constant(rightValue == leftValue && leftValue.HasValue == rightValue.HasValue),

          SyntaxKind.NotEqualsExpression
            => System.Linq.Expressions.Expression.Constant(!(leftValue == rightValue && leftValue.HasValue == rightValue.HasValue)),

          SyntaxKind.LessThanExpression
            => System.Linq.Expressions.Expression.Constant(leftValue < rightValue && (leftValue.HasValue && rightValue.HasValue)),

          SyntaxKind.GreaterThanExpression
            => System.Linq.Expressions.Expression.Constant(leftValue > rightValue && (leftValue.HasValue && rightValue.HasValue)),

          SyntaxKind.LessThanOrEqualExpression
            => System.Linq.Expressions.Expression.Constant(leftValue <= rightValue && (leftValue.HasValue && rightValue.HasValue)),

          SyntaxKind.GreaterThanOrEqualExpression
            => System.Linq.Expressions.Expression.Constant(leftValue >= rightValue && (leftValue.HasValue && rightValue.HasValue)),

          SyntaxKind.ExponentExpression
            => leftValue.HasValue == false || rightValue.HasValue == false ? System.Linq.Expressions.Expression.Constant(null) : System.Linq.Expressions.Expression.Constant(Math.Pow(leftValue!.Value, rightValue!.Value)),
          _ => null,
      };

    /// <summary>
    /// Folds two non-null uint operands. With IsFoldingChecked, add, subtract and multiply throw
    /// OverflowException on overflow; otherwise they wrap, so 0u - 1u gives 4294967295u and
    /// 4294967295u + 1u gives 0u. Division and modulo have no special case, because an unsigned
    /// divisor cannot be -1, but a zero divisor still throws DivideByZeroException. Comparisons
    /// yield bool constants, and Exponent yields a double, so 3 and 4 give 81.0. Shift kinds are
    /// not listed here and return null; FoldUintShift handles them because their count is an int.
    /// </summary>
    internal static System.Linq.Expressions.Expression FoldUintBinary(
      ExpressionScope scope,
      SyntaxNode node,
      uint leftValue,
      uint rightValue) => node.Kind switch
      {
          SyntaxKind.AddExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue + rightValue)
              : leftValue + rightValue),

          SyntaxKind.SubtractExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue - rightValue)
              : leftValue - rightValue),

          SyntaxKind.MultiplyExpression
            => System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
              ? checked(leftValue * rightValue)
              : leftValue * rightValue),

          SyntaxKind.DivideExpression
            => System.Linq.Expressions.Expression.Constant(leftValue / rightValue),

          SyntaxKind.ModuloExpression
            => System.Linq.Expressions.Expression.Constant(leftValue % rightValue),

          SyntaxKind.BitwiseAndExpression
            => System.Linq.Expressions.Expression.Constant(leftValue & rightValue),

          SyntaxKind.BitwiseOrExpression
            => System.Linq.Expressions.Expression.Constant(leftValue | rightValue),

          SyntaxKind.ExclusiveOrExpression
            => System.Linq.Expressions.Expression.Constant(leftValue ^ rightValue),

          SyntaxKind.EqualsExpression
            => System.Linq.Expressions.Expression.Constant(leftValue == rightValue),

          SyntaxKind.NotEqualsExpression
            => System.Linq.Expressions.Expression.Constant(leftValue != rightValue),

          SyntaxKind.LessThanExpression
            => System.Linq.Expressions.Expression.Constant(leftValue < rightValue),

          SyntaxKind.GreaterThanExpression
            => System.Linq.Expressions.Expression.Constant(leftValue > rightValue),

          SyntaxKind.LessThanOrEqualExpression
            => System.Linq.Expressions.Expression.Constant(leftValue <= rightValue),

          SyntaxKind.GreaterThanOrEqualExpression
            => System.Linq.Expressions.Expression.Constant(leftValue >= rightValue),

          SyntaxKind.ExponentExpression
            => System.Linq.Expressions.Expression.Constant(Math.Pow(leftValue, rightValue)),
          _ => null,
      };

    /// <summary>
    /// Shifts a uint by an int count, of which C# uses only the low 5 bits. For example, 1u
    /// &lt;&lt; 33 gives 2u, and a count of -1 acts as 31, so 1u &lt;&lt; -1 gives 2147483648u.
    /// Right shift of a uint is logical and fills with zeros, so 2147483648u &gt;&gt; 31 gives 1u.
    /// The result stays uint, and any other kind returns null.
    /// </summary>
    internal static System.Linq.Expressions.Expression 
    FoldUintShift(ExpressionScope scope, SyntaxNode node, uint leftValue, int rightValue) 
    => node.Kind switch
    {
        SyntaxKind.LeftShiftExpression => System.Linq.Expressions.Expression.Constant(leftValue << rightValue),
        SyntaxKind.RightShiftExpression => System.Linq.Expressions.Expression.Constant(leftValue >> rightValue),
        _ => null,
    };

    /// <summary>
    /// Unary minus has one special case. When the value is 2147483648u and the operand is a Number
    /// token with no suffix, it folds to the int constant int.MinValue. That is the case where the
    /// literal 2147483648 only fits in uint, but its negation fits in int. Any other negation has
    /// long as the type of its conditional, so the unchecked path turns 5u into -5L. A suffixed
    /// literal such as 2147483648u also takes this path and gives -2147483648 as a long rather than
    /// an int. Unary plus returns the uint unchanged, and bitwise not flips every bit, so ~0u gives
    /// 4294967295u.
    /// </summary>
    internal static System.Linq.Expressions.Expression 
    FoldUintUnary(ExpressionScope scope, SyntaxNode node, uint value) => node.Kind switch
    {
        SyntaxKind.UnaryMinusExpression
          => value == 2147483648u
             && node.Left.Target.Kind == SyntaxKind.Number
             && node.Left.Target.Token.SuffixKind == SyntaxKind.None
            ? System.Linq.Expressions.Expression.Constant(int.MinValue)
            : System.Linq.Expressions.Expression.Constant(scope.IsFoldingChecked
                ? checked(0 - value)
                : (0L - value)),
        SyntaxKind.UnaryPlusExpression
          => System.Linq.Expressions.Expression.Constant(value),
        SyntaxKind.BitwiseNotExpression
          => System.Linq.Expressions.Expression.Constant(~value),
        _ => null,
    };
}
