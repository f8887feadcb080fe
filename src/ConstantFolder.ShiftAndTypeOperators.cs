internal static partial class ConstantFolder {
  /// <summary>
  /// Builds a two-operand node whose right side must end up typed int. When both sides are
  /// constants and folding is allowed, the result comes from FoldShiftExpression instead of factory.
  /// </summary>
  internal static System.Linq.Expressions.Expression BuildShiftExpression(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Func<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression, System.Linq.Expressions.Expression> factory) {
    System.Linq.Expressions.Expression left = BuildExpression(scope, node.Expression, null, false);
    System.Linq.Expressions.Expression right = BuildExpression(scope, node.Body, null, false);
    System.Linq.Expressions.ConstantExpression leftConstant = left as System.Linq.Expressions.ConstantExpression;
    System.Linq.Expressions.ConstantExpression rightConstant = right as System.Linq.Expressions.ConstantExpression;
    ErrorMessages.RequireExpression(right, node.Body);
    // Folding runs before the right side is converted, so it sees both constants with their built
    // types.
    if (leftConstant != null && rightConstant != null && !scope.outermostScope.DisableConstantFolding) {
      return FoldShiftExpression(scope, node, leftConstant, rightConstant);
    }
    ErrorMessages.RequireExpression(right, node.Body);
    if (right.Type != typeof(int)) {
      right = System.Linq.Expressions.Expression.Convert(right, typeof(int));
    }
    // With folding disabled, factory may reject a non-int left constant. In that case the left
    // side is converted to int as well and the call is retried once.
    if (leftConstant != null && rightConstant != null && scope.outermostScope.DisableConstantFolding) {
      try {
        return factory.Invoke(arg1: left, arg2: right);
      } catch (System.InvalidOperationException) {
        if (left.Type != typeof(int)) {
          left = System.Linq.Expressions.Expression.Convert(left, typeof(int));
        }
        return factory.Invoke(arg1: left, arg2: right);
      }
    }
    return factory.Invoke(arg1: left, arg2: right);
  }

  /// <summary>
  /// The operand is built with the same arguments as the left side of BuildShiftExpression and is passed to
  /// factory unchanged.
  /// </summary>
  internal static System.Linq.Expressions.Expression LowerTypeOperation(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Type type, System.Func<System.Linq.Expressions.Expression, System.Type, System.Linq.Expressions.Expression> factory) {
    System.Linq.Expressions.Expression operand = BuildExpression(scope, node.Expression, null, false);
    return factory.Invoke(arg1: operand, arg2: type);
  }

}
